/*
 * Implements a public-key security handler for PDF documents that does two jobs: it encrypts or
 * decrypts a document for a set of certificate recipients, and it produces or verifies
 * adbe.x509.rsa_sha1 signatures. For encryption, PrepareEncryptionDictionary picks the key length
 * and revision, draws a random 20-byte seed and has each RecipientInfo wrap it, and the dictionary
 * writers then emit the Recipients array. For decryption, ApplyDictionaryExtras or OnSetFilters
 * load the recipients, and the first recipient whose envelope the Options certificate can open
 * supplies the seed. In both cases ComputeFileKey hashes that seed together with every recipient
 * blob in _recipientData to give the key that AppendKeyPrefix hands out. For signing, ResetState,
 * CanPassThroughBytes and OnKeyDerived form a hash pipeline over the document bytes, and
 * OnPasswordHash signs the resulting digest.
 */
namespace PdfSigning2
{
    using App.CertificateStorage;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Security.Cryptography;
    internal class PublicKeySecurityHandler : SecurityHandler
    {
        /// <summary>
        /// Receives chain and recipient events through the Report methods; while it is null those
        /// events are dropped.
        /// </summary>
        protected internal IChainValidator EventSink;
        private int _cryptVersion;
        private int _keyLength;
        private int _revision;
        public int SignatureMode;
        /// <summary>
        /// Random 20-byte seed filled by PrepareEncryptionDictionary; when reading, ComputeFileKey
        /// hashes a recipient's decrypted key in its place.
        /// </summary>
        private byte[] _seed;
        /// <summary>
        /// Running digest used while signing; ResetState creates it and OnKeyDerived finishes it.
        /// </summary>
        private CryptoProvider _hasher;
        /// <summary>
        /// Set once DecryptRecipients has found a recipient it can open, so later calls return at
        /// once.
        /// </summary>
        private bool _decrypted;
        /// <summary>
        /// Set once ComputeFileKey has produced _fileKey; PrepareEncryptionDictionary clears it so
        /// that a new seed yields a new key.
        /// </summary>
        private bool _keyReady;
        /// <summary>
        /// While true, ComputeFileKey hashes _seed and never tries to decrypt recipients.
        /// </summary>
        private bool _encrypting;
        /// <summary>
        /// Selects the hashing path instead of the buffering path in ResetState,
        /// CanPassThroughBytes and OnKeyDerived.
        /// </summary>
        private bool _signing;
        protected internal PdfDocument Document3;
        protected internal string SubFilterName = "";
        public bool IsAuthorized;
        /// <summary>
        /// Hash algorithm id resolved through PdfHelper.HashAlgorithmName; -1 marks a hash that
        /// DetectHashId could not determine.
        /// </summary>
        public int HashId = 0x17;
        /// <summary>
        /// Concatenation, in array order, of every recipient blob read or written. It is hashed
        /// into the file key, so its order must match the Recipients array.
        /// </summary>
        private ByteBuffer _recipientData = new ByteBuffer();
        /// <summary>
        /// Raw Contents bytes of an adbe.x509.rsa_sha1 signature, kept by OnSetKeyVersion for later
        /// verification and hash detection.
        /// </summary>
        private byte[] _contents = PdfConstants.EmptyBytes;
        private byte[] _fileKey = PdfConstants.EmptyBytes;
        /// <summary>
        /// Collects bytes passed through when not signing; ResetState and OnKeyDerived empty it.
        /// </summary>
        private ByteBuffer _buffer = new ByteBuffer();
        public bool UseAltEncoding;
        public bool allowSha256 = true;
        public string ProfileName = "";
        public string ProfileValue = "";
        public string ProfileLabel = "";
        private IList<RecipientInfo> _recipients = new List<RecipientInfo>();
        /// <summary>
        /// Certificates read from the Cert entry. The first one verifies signatures, and when any
        /// are read it also becomes Options.
        /// </summary>
        public List<Certificate2> Certificates = new List<Certificate2>();

        /// <summary>
        /// Passes 2 to the base handler and allocates the 20-byte seed that each recipient later
        /// wraps.
        /// </summary>
        public PublicKeySecurityHandler() : base(2)
        {
            this._seed = new byte[20];
        }

        protected internal PublicKeySecurityHandler(int a) : base(a)
        {
            this._seed = new byte[20];
        }

        public virtual void SetEventSink(IChainValidator a)
        {
            this.EventSink = a;
        }

        public int GetRevision()
        {
            return this._revision;
        }

        /// <summary>
        /// Has every recipient hand its stored CMS data to its handler again through PrepareCipher.
        /// </summary>
        public void ResetRecipients()
        {
            int num = this._recipients.Count;
            for (int i = 0; i < num; i++)
            {
                this._recipients[i].PrepareCipher();
            }
        }

        /// <summary>
        /// Appends a recipient for encryption with permissions b and algorithm name c. Each
        /// certificate in a becomes an extra certificate of that recipient's CMS message, and
        /// PrepareEncryptionDictionary requires at least one such certificate across all
        /// recipients.
        /// </summary>
        public void AddRecipient(IList<Certificate2> a, PermissionBits b, string c)
        {
            this._recipients.Add(new RecipientInfo());
            RecipientInfo recipient = this._recipients[this._recipients.Count - 1];
            recipient.Initialize(b, c, this);
            for (int i = 0; i < a.Count; i++)
            {
                recipient.AddCertificate(a[i]);
            }
        }

        public virtual Certificate2 GetFirstCertificate()
        {
            if (this.Certificates.Count == 0)
            {
                return null;
            }
            return this.Certificates[0];
        }

        public virtual byte[] GetContents()
        {
            return this._contents;
        }

        /// <summary>
        /// Returns the handler to its constructed defaults, dropping recipients, certificates,
        /// keys, signature data and the document reference.
        /// </summary>
        public override void ClearExcludedObjects()
        {
            base.ClearExcludedObjects();
            this._decrypted = false;
            this._keyReady = false;
            this.SignatureMode = 0;
            this._encrypting = false;
            this.HashId = 0x17;
            this.allowSha256 = true;
            this._cryptVersion = 0;
            this._keyLength = 0;
            this._revision = 0;
            this._signing = false;
            this.IsAuthorized = false;
            this.UseAltEncoding = false;
            this._recipients.Clear();
            this.Certificates.Clear();
            this.SubFilterName = "";
            this._recipientData.Clear();
            this._contents = PdfConstants.EmptyBytes;
            this._fileKey = PdfConstants.EmptyBytes;
            this._buffer.Clear();
            this.ProfileName = "";
            this.ProfileValue = "";
            this.ProfileLabel = "";
            this._hasher = null;
            this.Document3 = null;
        }

        /// <summary>
        /// Reads an encryption dictionary. The SubFilter fixes the revision (s3, s4 or s5, and
        /// anything else throws), and Length defaults to 40 bits when it is absent.
        /// </summary>
        public override void ApplyDictionaryExtras(PdfDictionary a)
        {
            this.SubFilterName = a.GetStringValue("SubFilter", "", false);
            this._cryptVersion = a.GetInteger("V", 0, false);
            this._keyLength = a.GetInteger("Length", 40, false);
            if (this.SubFilterName.Equals("adbe.pkcs7.s3"))
            {
                this._revision = 3;
            }
            else if (this.SubFilterName.Equals("adbe.pkcs7.s4"))
            {
                this._revision = 4;
            }
            else if (this.SubFilterName.Equals("adbe.pkcs7.s5"))
            {
                this._revision = 5;
            }
            else
            {
                throw new EngineException(0x34f, "Unsupported security handler SubFilter: " + this.SubFilterName);
            }
            // Revisions 3 and 4 keep the Recipients array in this dictionary, and it must be an
            // array; revision 5 keeps it in a crypt filter, which OnSetFilters loads.
            if (this._revision < 5)
            {
                PdfObject a2 = a.GetValue("Recipients");
                if (!PdfObject.IsType(a2, 1))
                {
                    throw new EngineException(0x365, "Invalid security handler information.");
                }
                this.LoadRecipients((PdfArray)a2);
            }
            else
            {
                a.GetDictionary("CF", true);
            }
        }

        public override void OnPrepareWriter(PdfDocument a)
        {
            this.Document3 = a;
        }

        public override bool HasNoKeyLength()
        {
            return true;
        }

        /// <summary>
        /// Reads a signature dictionary. It collects certificates from Cert, which may be a single
        /// string or an array whose non-string entries are skipped; for adbe.x509.rsa_sha1 it also
        /// keeps Contents and detects the hash algorithm of that signature.
        /// </summary>
        public override void OnSetKeyVersion(PdfDictionary a, int b)
        {
            try
            {
                this.SubFilterName = a.GetStringValue("SubFilter", "", false);
                PdfObject certValue = a.GetValue("Cert");
                this.Certificates.Clear();
                if (certValue != null)
                {
                    if (PdfObject.IsType(certValue, 14))
                    {
                        this.AddCertificate((PdfString)certValue);
                    }
                    else if (PdfObject.IsType(certValue, 1))
                    {
                        PdfObject a2 = null;
                        PdfArray certArray = (PdfArray)certValue;
                        {
                            int num = certArray.GetCount();
                            for (int i = 0; i < num; i++)
                            {
                                a2 = certArray.Get(i);
                                if (PdfObject.IsType(a2, 14))
                                {
                                    this.AddCertificate((PdfString)a2);
                                }
                            }
                        }
                    }
                }
                if (this.SubFilterName.Equals("adbe.x509.rsa_sha1"))
                {
                    ByteBuffer a3 = new ByteBuffer();
                    a.GetBytesInto("Contents", true, a3);
                    this._contents = StringHelper.CloneBytes(a3.GetBytes());
                    this.SignatureMode = 0;
                    this.HashId = this.DetectHashId();
                    // The first certificate becomes the signer for later checks; with no Cert
                    // entry, Options keeps its previous value.
                    if (this.Certificates.Count > 0)
                    {
                        this.Options = this.Certificates[0];
                    }
                }
            }
            catch (EngineException ex)
            {
                // Any engine error while reading is rethrown as the invalid-handler error, with
                // the inner message appended after a tab.
                throw new EngineException(0x365, "Invalid security handler information.\t" + EngineException.FormatMessage(ex));
            }
        }

        /// <summary>
        /// Fills an encryption dictionary for output. Revision 4 gives SubFilter adbe.pkcs7.s4 and
        /// V 2. Revision 5 gives adbe.pkcs7.s5 with V 5 when StreamVersion is 3, and V 4 otherwise.
        /// Any other revision throws.
        /// </summary>
        public override void OnReadDictionary(PdfDictionary a)
        {
            int num;
            if (this._revision == 4)
            {
                a.SetName("SubFilter", "adbe.pkcs7.s4", false);
                num = 2;
            }
            else
            {
                if (this._revision != 5)
                {
                    throw new EngineException(0x37b, "Invalid SubFilter int value.");
                }
                if (this.StreamVersion == 3)
                {
                    a.SetName("SubFilter", "adbe.pkcs7.s5", false);
                    num = 5;
                }
                else
                {
                    a.SetName("SubFilter", "adbe.pkcs7.s5", false);
                    num = 4;
                }
            }
            a.SetInteger("V", num, false);
            a.SetInteger("Length", this._keyLength, false);
            // An empty FilterName falls back to the same default name that DefaultFilterName
            // returns.
            if (this.FilterName.Length == 0)
            {
                a.SetName("Filter", "nsoftware.SecurePDF.Encrypt", false);
            }
            else
            {
                a.SetName("Filter", this.FilterName, false);
            }
            // Only revision 4 writes Recipients here; for revision 5, FillCryptParams writes them
            // into the crypt filter.
            if (this._revision == 4)
            {
                this.WriteRecipients(a);
            }
        }

        /// <summary>
        /// Fills the crypt filter dictionary: it names the filter DefaultCryptFilter through c and
        /// adds Recipients and EncryptMetadata. Length is written only when it differs from 128, so
        /// a 256-bit key gets Length 256 and a 128-bit key gets none.
        /// </summary>
        protected internal override void FillCryptParams(PdfDictionary a, int b, ByteBuffer c)
        {
            c.SetString("DefaultCryptFilter");
            this.WriteRecipients(a);
            PdfBoolean encryptMetadata = PdfBoolean.Create(this.Document3);
            encryptMetadata.SetValue(this.EncryptMetadata);
            a.AddEntry("EncryptMetadata", encryptMetadata);
            if (this._keyLength != 128)
            {
                a.SetInteger("Length", this._keyLength, true);
            }
        }

        /// <summary>
        /// For SignatureMode 0, writes the signer certificate into Cert; Options must carry a
        /// stored private key.
        /// </summary>
        public override void OnFinalizeDictionary(PdfDictionary a)
        {
            if (this.SignatureMode == 0)
            {
                a.SetName("SubFilter", "adbe.x509.rsa_sha1", false);
                if (this.Options == null || !this.Options.HasStoredKey())
                {
                    throw new EngineException(0x34b, "No signing certificate found.");
                }
                App.CertificateStorage.ObjectList chain = new App.CertificateStorage.ObjectList();
                if (this.Certificates.Count > 0)
                {
                    List<Certificate2> list = new List<Certificate2>();
                    for (int i = 0; i < this.Certificates.Count; i++)
                    {
                        Certificate2 item = this.Certificates[i];
                        list.Add(item);
                    }
                    // Builds a chain for Options from the certificates read earlier; with none
                    // read, the chain stays empty and only Options is written.
                    CertificateHelper.BuildChainInto(this.Options, list, chain);
                }
                // A chain of two or more certificates is written as an array of DER strings;
                // otherwise the DER encoding of Options alone is written as a single string.
                if (chain.Count > 1)
                {
                    PdfArray certArray = PdfArray.Create(this.Document3);
                    for (int i = 0; i < chain.Count; i++)
                    {
                        byte[] bytes = ((Certificate2)chain[i]).GetDerBytes();
                        certArray.AddRaw(bytes, 0);
                    }
                    certArray.SetFormatted(true);
                    a.AddEntry("Cert", certArray);
                    return;
                }
                ByteBuffer certBuffer = new ByteBuffer();
                certBuffer.Assign(this.Options.GetDerBytes());
                a.SetBuffer("Cert", certBuffer, false);
            }
        }

        /// <summary>
        /// Loads recipients and key length from the crypt filter named b; separate stream and
        /// string filters, where b differs from c, are rejected.
        /// </summary>
        public override void OnSetFilters(PdfDictionary a, string b, string c)
        {
            if (!b.Equals(c))
            {
                throw new EngineException(0x37a, "Unsupported feature.");
            }
            PdfDictionary filter = a.GetDictionary(b, true);
            PdfObject recipients = filter.GetValue("Recipients");
            if (PdfObject.IsType(recipients, 1))
            {
                this.LoadRecipients((PdfArray)recipients);
            }
            else
            {
                throw new EngineException(0x365, "Invalid security handler information.");
            }
            // Maps CFM to a key length: AESV2 and V2 give 128, AESV3 gives 256, and any other
            // value keeps the current length.
            string a2 = filter.GetStringValue("CFM", "none", false);
            if (a2.Equals("AESV2"))
            {
                this._keyLength = 128;
            }
            else if (a2.Equals("AESV3"))
            {
                this._keyLength = 256;
            }
            else if (a2.Equals("V2"))
            {
                this._keyLength = 128;
            }
            // EncryptMetadata is read only when V is 4 or 5, and it defaults to true.
            if (this._cryptVersion == 4 || this._cryptVersion == 5)
            {
                this.EncryptMetadata = filter.GetBoolean("EncryptMetadata", true, false);
            }
        }

        /// <summary>
        /// Sets up encryption: it derives the key length and revision, draws a fresh seed, then
        /// wraps the seed for each recipient. This order matters because EncryptKeyFor needs both
        /// the seed and the revision.
        /// </summary>
        public override void PrepareEncryptionDictionary(PdfDocument a)
        {
            base.PrepareEncryptionDictionary(a);
            if (this.StreamVersion != this.StringVersion)
            {
                throw new EngineException(0x37a, "Unsupported feature.");
            }
            // StreamVersion 3 selects 256-bit keys; any other version selects 128-bit keys.
            if (this.StreamVersion == 3)
            {
                this._keyLength = 256;
            }
            else
            {
                this._keyLength = 128;
            }
            this.Document3 = a;
            this._encrypting = true;
            // Revision 4 is chosen only when StreamVersion is 1 and metadata is either encrypted
            // or absent; for example, StreamVersion 3 always gives revision 5.
            if (this.StreamVersion == 1 && (this.EncryptMetadata || this.MetadataStream == null))
            {
                this._revision = 4;
            }
            else
            {
                this._revision = 5;
            }
            CryptoProvider.FillRandomBytes(this._seed, 0, this._seed.Length);
            // Clearing the flag makes the next AppendKeyPrefix call rehash with the new seed.
            this._keyReady = false;
            // Counts recipient certificates only until one is found; a total of zero means no
            // recipient could open the key, so encryption stops here.
            int b = 0;
            int num = this._recipients.Count;
            for (int i = 0; i < num; i++)
            {
                RecipientInfo recipient = this._recipients[i];
                b += recipient.GetCipherCount();
                if (b > 0)
                {
                    break;
                }
            }
            if (b == 0)
            {
                throw new EngineException(0x34a, "No proper certificate for encryption found.");
            }
            // Recipient blobs are rebuilt and appended in list order, the same order
            // WriteRecipients uses, so the hash in ComputeFileKey matches the written array.
            this._recipientData.Clear();
            for (int i = 0; i < num; i++)
            {
                RecipientInfo recipient = this._recipients[i];
                recipient.EncryptKeyFor(this._seed, this._revision, this.UseAltEncoding, this.ProfileName, this.ProfileValue, this.ProfileLabel);
                this._recipientData.Append(recipient.EncryptedKey);
            }
        }

        public override void OnAfterRead(PdfDocument a)
        {
            this.Document3 = a;
        }

        public override void OnSignatureStart(PdfDocument a)
        {
            this._signing = true;
        }

        public override void OnSignatureEnd(PdfDocument a)
        {
            this._signing = true;
        }

        /// <summary>
        /// Hands out the file key, computing it on first use; if the key is still not ready after
        /// ComputeFileKey, the call fails.
        /// </summary>
        protected internal override void AppendKeyPrefix(ByteBuffer a)
        {
            if (!this._keyReady)
            {
                this.ComputeFileKey();
            }
            if (!this._keyReady)
            {
                throw new EngineException(0x349, "Failed to generate encryption key.");
            }
            a.Assign(this._fileKey);
        }

        /// <summary>
        /// Before the first custom decryption, finds the recipient that Options can open;
        /// DecryptRecipients throws if there is none.
        /// </summary>
        protected internal override void PrepareCustomDecrypt(PdfObject a)
        {
            if (!this._decrypted)
            {
                this.DecryptRecipients();
            }
        }

        /// <summary>
        /// Starts a new pass-through run. When signing it creates a fresh hasher; otherwise it
        /// empties the byte buffer. While signing, this must run before CanPassThroughBytes,
        /// because the hasher only exists after it.
        /// </summary>
        public override void ResetState()
        {
            if (this._signing)
            {
                // An undetected hash id (-1) is retried from the stored Contents, and falls back
                // to the initial id if it is still unknown.
                if (this.HashId == -1 && this.SignatureMode == 0 && this._contents.Length != 0)
                {
                    this.HashId = this.DetectHashId();
                    if (this.HashId == -1)
                    {
                        this.HashId = 0x17;
                    }
                }
                this._hasher = new CryptoProvider();
                // SignatureMode 1 with allowSha256 false forces SHA1; every other case hashes with
                // the algorithm named by HashId.
                if (this.SignatureMode == 1 && !this.allowSha256)
                {
                    this._hasher.InitializeHash("SHA1");
                    return;
                }
                this._hasher.InitializeHash(PdfHelper.HashAlgorithmName(this.HashId));
                return;
            }
            this._buffer.Clear();
        }

        /// <summary>
        /// Routes c bytes of a, starting at b, into the hasher while signing and into _buffer
        /// otherwise; it always returns true.
        /// </summary>
        public override bool CanPassThroughBytes(byte[] a, int b, int c)
        {
            if (this._signing)
            {
                this._hasher.AppendHashDataRange(a, b, c, false);
            }
            else
            {
                this._buffer.AppendRange(a, b, c);
            }
            return true;
        }

        /// <summary>
        /// While signing, finishes the digest and returns it in a; otherwise it returns an empty
        /// buffer and drops the collected bytes.
        /// </summary>
        public override void OnKeyDerived(ByteBuffer a)
        {
            if (this._signing)
            {
                this._hasher.AppendHashDataRange(PdfConstants.EmptyBytes, 0, 0, true);
                a.Assign(this._hasher.FinishHash());
                return;
            }
            a.Clear();
            this._buffer.Clear();
        }

        /// <summary>
        /// Signs digest a into b when SignatureMode is 0; every other mode throws.
        /// </summary>
        public override void OnPasswordHash(byte[] a, ByteBuffer b)
        {
            if (this.SignatureMode == 0)
            {
                this.CreateSignature(a, b);
                return;
            }
            throw new EngineException(0x34f, "Cannot create signature with current handler.");
        }

        /// <summary>
        /// Checks a against the signature kept in _contents, using the first read certificate; only
        /// the adbe.x509.rsa_sha1 SubFilter is handled.
        /// </summary>
        public override bool IsValidUserKey(byte[] a)
        {
            if (this.SubFilterName.Equals("adbe.x509.rsa_sha1"))
            {
                return this.VerifySignature(this._contents, a);
            }
            throw new EngineException(0x34f, "Unsupported security handler SubFilter: " + this.SubFilterName);
        }

        /// <summary>
        /// Returns the byte length of a DER SEQUENCE that wraps a zero buffer of (GetKeySizeInBits
        /// &gt;&gt; 3) + 1 bytes. For example, 2048 gives 257 bytes, which become 4 + 257 = 261.
        /// </summary>
        public override int GetPermissions()
        {
            if (this.Options == null || !this.Options.HasStoredKey())
            {
                throw new EngineException(0x34b, "No signing certificate found.");
            }
            if (this.SignatureMode == 0)
            {
                byte[] buffer = new byte[(this.Options.GetKeySizeInBits() >> 3) + 1];
                AsnBuilder builder = new AsnBuilder();
                builder.BeginSequence();
                builder.WriteRaw(buffer);
                builder.EndSequence();
                return builder.ToBytes().Length;
            }
            throw new EngineException(0x34f, "Unsupported signature type: " + this.SignatureMode);
        }

        /// <summary>
        /// Describes Options: a receives a display name, b a short subject summary and c the key
        /// type and size. Only a null Options returns false, and in that case all three are left
        /// untouched.
        /// </summary>
        public override bool CheckRecipientSet(TextBuilder a, TextBuilder b, TextBuilder c)
        {
            if (this.Options == null)
            {
                return false;
            }
            string text = this.Options.GetSubjectDn();
            int num = this.Options.GetKeyAlgorithmId();
            int num2 = this.Options.GetKeySizeInBits();
            // Sizes just off 1024 bits (1021 to 1029) are reported as 1024; for example, a
            // 1023-bit RSA key prints RSA/1024 bits.
            if (num2 > 1020 && num2 < 1030)
            {
                num2 = 0x400;
            }
            // Algorithm ids 1 to 4 are labelled RSA, DSA, ECDSA and EdDSA; any other id leaves c
            // unchanged.
            if (num == 1)
            {
                c.SetText("RSA/");
                c.AppendInt(num2);
                c.Append(" bits");
            }
            else if (num == 2)
            {
                c.SetText("DSA/");
                c.AppendInt(num2);
                c.Append(" bits");
            }
            else if (num == 3)
            {
                c.SetText("ECDSA");
                // The curve name is appended only when a key handle is available; otherwise c
                // reads just ECDSA.
                EcParameters key = this.Options.GetPrivateKeyHandle();
                if (key != null)
                {
                    int value = EcKeyData.GetCurveIdFromParams(((ISignedContent)key).GetElement());
                    c.AppendChar('/');
                    c.Append(CurveNames.GetName(value));
                }
            }
            else if (num == 4)
            {
                c.SetText("EdDSA");
                // The EdDSA curve is inferred from the size: 256 bits gives Ed25519 and 456 gives
                // Ed448. Other sizes print plain EdDSA.
                if (num2 == 256)
                {
                    c.Append("/Ed25519");
                }
                else if (num2 == 456)
                {
                    c.Append("/Ed448");
                }
            }
            IList<string> list = new List<string>();
            IList<string> list2 = new List<string>();
            // Splits the subject DN into parallel name and value lists. For a repeated CN,
            // E/EMAILADDRESS, O or C, the loop below keeps the last value.
            PdfHelper.ParseKeyValuePairs(text, list, list2);
            string text2 = "";
            string text3 = "";
            string text4 = "";
            string text5 = "";
            for (int i = 0; i < list.Count; i++)
            {
                string text6 = list[i];
                string text7 = list2[i];
                if (text6.Equals("CN"))
                {
                    text2 = text7;
                }
                else if (text6.Equals("E") || text6.Equals("EMAILADDRESS"))
                {
                    text3 = text7;
                }
                else if (text6.Equals("O"))
                {
                    text4 = text7;
                }
                else if (text6.Equals("C"))
                {
                    text5 = text7;
                }
            }
            // The display name prefers CN, then O, then E; with none of them present, a keeps its
            // previous text.
            if (text2.Length > 0)
            {
                a.SetText(text2);
            }
            else if (text4.Length > 0)
            {
                a.SetText(text4);
            }
            else if (text3.Length > 0)
            {
                a.SetText(text3);
            }
            // The summary lists CN, C, O and E in that fixed order, each part after the first
            // preceded by PdfConstants.SeparatorBytes.
            b.Clear();
            int num3 = 0;
            if (text2.Length > 0)
            {
                b.Append("CN=");
                b.Append(text2);
                num3++;
            }
            if (text5.Length > 0)
            {
                if (num3 > 0)
                {
                    b.AppendBytes(PdfConstants.SeparatorBytes, 2);
                }
                b.Append("C=");
                b.Append(text5);
                num3++;
            }
            if (text4.Length > 0)
            {
                if (num3 > 0)
                {
                    b.AppendBytes(PdfConstants.SeparatorBytes, 2);
                }
                b.Append("O=");
                b.Append(text4);
                num3++;
            }
            if (text3.Length > 0)
            {
                if (num3 > 0)
                {
                    b.AppendBytes(PdfConstants.SeparatorBytes, 2);
                }
                b.Append("E=");
                b.Append(text3);
                num3++;
            }
            // Other attributes fill the summary in DN order until it holds four parts; for
            // example, with only CN and O present, two further attributes can be added.
            for (int i = 0; i < list.Count; i++)
            {
                if (num3 >= 4)
                {
                    break;
                }
                string text8 = list[i];
                string text9 = list2[i];
                if (!text8.Equals("CN") && !text8.Equals("E") && !text8.Equals("EMAILADDRESS") && !text8.Equals("O") && !text8.Equals("C"))
                {
                    if (num3 > 0)
                    {
                        b.AppendBytes(PdfConstants.SeparatorBytes, 2);
                    }
                    b.Append(text8);
                    b.AppendChar('=');
                    b.Append(text9);
                    num3++;
                }
            }
            return true;
        }

        protected internal override string DefaultFilterName()
        {
            return "nsoftware.SecurePDF.Encrypt";
        }

        /// <summary>
        /// The Report methods forward to EventSink when one is set and otherwise do nothing;
        /// RecipientInfo calls them from its logger callbacks.
        /// </summary>
        public void ReportEvent(int a, string b)
        {
            if (this.EventSink != null)
            {
                this.EventSink.AddChainEntry(a, b);
            }
        }

        public void ReportRecipient(string a, string b, string c, string d)
        {
            if (this.EventSink != null)
            {
                this.EventSink.AddValidationEntry(a, b, c, d);
            }
        }

        public void ReportBinary(string a, string b, string c, byte[] d)
        {
            if (this.EventSink != null)
            {
                this.EventSink.AddValidationData(a, b, c, d);
            }
        }

        public void ReportStatus(int a, string b, string c)
        {
            if (this.EventSink != null)
            {
                this.EventSink.SetChainStatus(a, b, c);
            }
        }

        /// <summary>
        /// Replaces the recipient list from a Recipients array. Every entry must be a string that
        /// parses as a ContentInfo. Its bytes go into _recipientData even when it holds no
        /// enveloped data, but only enveloped entries become recipients.
        /// </summary>
        private void LoadRecipients(PdfArray a)
        {
            this._recipients.Clear();
            this._recipientData.Clear();
            int num = a.GetCount();
            for (int i = 0; i < num; i++)
            {
                PdfObject item = a.Get(i);
                if (!PdfObject.IsType(item, 14))
                {
                    throw new EngineException(0x365, "Invalid security handler information.");
                }
                byte[] array = ((PdfString)item).DecodeString();
                this._recipientData.Append(array);
                ContentInfo info = new ContentInfo();
                AsnParser parser = new AsnParser(array);
                try
                {
                    info.ReadContentInfo(parser);
                }
                catch (EngineException ex)
                {
                    throw new EngineException(0x365, "Cannot decode Recipients. " + EngineException.FormatMessage(ex));
                }
                if (info.EnvelopedDataValue != null)
                {
                    this._recipients.Add(new RecipientInfo());
                    this._recipients[this._recipients.Count - 1].InitializeFromBytes(array, this);
                }
            }
        }

        private void AddCertificate(PdfString a)
        {
            Certificate2 cert = new Certificate2(a.DecodeString());
            this.Certificates.Add(cert);
        }

        /// <summary>
        /// Writes one string per recipient, holding its EncryptedKey, in list order.
        /// </summary>
        private void WriteRecipients(PdfDictionary a)
        {
            PdfArray array = PdfArray.Create(this.Document3);
            array.SetFormatted(true);
            int num = this._recipients.Count;
            for (int i = 0; i < num; i++)
            {
                RecipientInfo recipient = this._recipients[i];
                PdfString str = PdfString.Create(this.Document3);
                str.SetValue(recipient.EncryptedKey);
                array.Add(str);
            }
            a.AddEntry("Recipients", array);
        }

        /// <summary>
        /// Derives the file key. It hashes the seed (when encrypting) or the first decrypted
        /// recipient key (when reading), then all recipient bytes, then four 0xFF bytes if metadata
        /// is not encrypted, and keeps the first _keyLength/8 bytes of the digest.
        /// </summary>
        private void ComputeFileKey()
        {
            // Reading needs an opened recipient first; DecryptRecipients throws when none can be
            // opened.
            if (!this._decrypted && !this._encrypting)
            {
                this.DecryptRecipients();
            }
            byte[] array = this._seed;
            if (!this._keyReady)
            {
                this._fileKey = PdfConstants.EmptyBytes;
                if (!this._encrypting)
                {
                    int num = this._recipients.Count;
                    for (int i = 0; i < num; i++)
                    {
                        RecipientInfo recipient = this._recipients[i];
                        if (recipient.DecryptedKey.Length != 0)
                        {
                            array = recipient.DecryptedKey;
                            break;
                        }
                    }
                }
            }
            // Key length in bytes: for example, 128 bits takes 16 of the 20 SHA1 bytes, and 256
            // bits takes all 32 SHA256 bytes.
            int num2 = this._keyLength >> 3;
            CryptoProvider hasher = new CryptoProvider();
            try
            {
                // 256-bit keys hash with SHA256; every other length hashes with SHA1.
                if (this._keyLength == 256)
                {
                    hasher.InitializeHash("SHA256");
                }
                else
                {
                    hasher.InitializeHash("SHA1");
                }
                hasher.AppendHashDataRange(array, 0, array.Length, false);
                if (this.EncryptMetadata)
                {
                    hasher.AppendHashDataRange(this._recipientData.GetBytes(), 0, this._recipientData.GetLength(), true);
                }
                else
                {
                    hasher.AppendHashDataRange(this._recipientData.GetBytes(), 0, this._recipientData.GetLength(), false);
                    byte[] value = new byte[]
                    {
                        255,
                        255,
                        255,
                        255
                    };
                    hasher.AppendHashDataRange(value, 0, 4, true);
                }
            }
            catch (CryptographicException ex)
            {
                throw new EngineException(0x346, EngineException.FormatMessage(ex));
            }
            byte[] array2 = hasher.FinishHash();
            // A requested length beyond the digest is cut to the digest length, so a SHA1-based
            // key has at most 20 bytes.
            if (array2.Length < num2)
            {
                num2 = array2.Length;
            }
            this._fileKey = StringHelper.SubArray(array2, 0, num2);
            this._keyReady = true;
        }

        /// <summary>
        /// Returns the permissions of the opened recipient, or null before any recipient has been
        /// decrypted.
        /// </summary>
        public PermissionBits GetDecryptionInfo()
        {
            RecipientInfo recipient = this.FindDecryptedRecipient();
            if (recipient != null)
            {
                return recipient.Identifier;
            }
            return null;
        }

        private RecipientInfo FindDecryptedRecipient()
        {
            int num = this._recipients.Count;
            for (int i = 0; i < num; i++)
            {
                RecipientInfo recipient = this._recipients[i];
                if (recipient.DecryptedKey.Length != 0)
                {
                    return recipient;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds a recipient that Options can open. An already decrypted recipient is reused;
        /// otherwise each recipient is checked by issuer and serial and then decrypted, stopping at
        /// the first success.
        /// </summary>
        private void DecryptRecipients()
        {
            if (this._decrypted)
            {
                return;
            }
            RecipientInfo found = this.FindDecryptedRecipient();
            if (found == null)
            {
                int num = this._recipients.Count;
                for (int i = 0; i < num; i++)
                {
                    RecipientInfo recipient = this._recipients[i];
                    if (this.Options == null)
                    {
                        // With a null certificate MatchesCertificate returns false, so this
                        // PrepareCipher call is the only work done for the recipient.
                        recipient.PrepareCipher();
                    }
                    if (recipient.MatchesCertificate(this.Options) && recipient.TryDecryptKey(this.Options))
                    {
                        found = recipient;
                        break;
                    }
                }
            }
            // The error message distinguishes a missing certificate, a certificate without a
            // stored private key, and a certificate that matches no recipient.
            if (found == null)
            {
                if (this.Options == null)
                {
                    throw new EngineException(0x348, "DecryptionCert is required.");
                }
                if (this.Options.GetKeySizeInBits() > 0 && !this.Options.HasStoredKey())
                {
                    throw new EngineException(0x348, "DecryptionCert must have a private key.");
                }
                throw new EngineException(0x348, "Invalid DecryptionCert.");
            }
            else
            {
                this._decrypted = true;
            }
        }

        /// <summary>
        /// Signs digest a with the Options key, using the HashId algorithm, and returns the
        /// signature wrapped in a DER OCTET STRING in b. Only key algorithm id 1, which
        /// CheckRecipientSet labels RSA, is accepted.
        /// </summary>
        private void CreateSignature(byte[] a, ByteBuffer b)
        {
            if (this.Options == null)
            {
                throw new EngineException(0x34b, "No signing certificate found.");
            }
            if (this.Options.GetKeyAlgorithmId() != 1)
            {
                throw new EngineException(0x353, "Unsupported hash algorithm.");
            }
            string hashAlgorithm = PdfHelper.HashAlgorithmName(this.HashId);
            byte[] value;
            try
            {
                value = SignatureHelper.SignDigest(this.Options, a, hashAlgorithm);
            }
            catch (EngineException ex)
            {
                throw new EngineException(0x346, EngineException.FormatMessage(ex));
            }
            AsnBuilder builder = new AsnBuilder();
            builder.WriteOctetString(value);
            byte[] value2 = builder.ToBytes();
            b.Assign(value2);
        }

        /// <summary>
        /// Unwraps the OCTET STRING from a and checks it against digest b with the first read
        /// certificate. An unreadable signature gives false, and having no certificate throws.
        /// </summary>
        private bool VerifySignature(byte[] a, byte[] b)
        {
            byte[] array = this.ExtractSignedHash(a);
            if (array.Length == 0)
            {
                return false;
            }
            if (this.Certificates.Count > 0)
            {
                Certificate2 cert = this.Certificates[0];
                string hashAlgorithm = PdfHelper.HashAlgorithmName(this.HashId);
                return SignatureHelper.VerifyDigest(cert, array, b, hashAlgorithm);
            }
            throw new EngineException(0x34c, "No signer certificate found.");
        }

        /// <summary>
        /// Reads the OCTET STRING content; if that fails, it retries without the last byte, which
        /// covers Contents carrying one trailing byte.
        /// </summary>
        private byte[] ExtractSignedHash(byte[] a)
        {
            byte[] array = this.ReadOctetString(a);
            if (array.Length == 0)
            {
                byte[] a2 = StringHelper.SubArray(a, 0, a.Length - 1);
                array = this.ReadOctetString(a2);
            }
            return array;
        }

        /// <summary>
        /// Returns the content of a DER OCTET STRING (tag 4) at the start of a, or an empty array
        /// for any other tag or a parse error.
        /// </summary>
        private byte[] ReadOctetString(byte[] a)
        {
            try
            {
                AsnParser parser = new AsnParser(a);
                if (parser.PeekTag() == 4)
                {
                    return parser.ReadRawContent();
                }
            }
            catch (EngineException)
            {
            }
            return PdfConstants.EmptyBytes;
        }

        private RSAParameters GetSignerRsaParameters(Certificate2 a)
        {
            return a.GetPfxContainer().ExportRsaParameters();
        }

        /// <summary>
        /// Finds the hash of the stored signature by applying the first certificate's RSA public
        /// key and reading the DigestInfo algorithm OID. It returns -1 when the signature, the key
        /// or the layout does not fit.
        /// </summary>
        private int DetectHashId()
        {
            byte[] signedHash = this.ExtractSignedHash(this._contents);
            if (signedHash.Length == 0)
            {
                return -1;
            }
            if (this.Certificates.Count > 0)
            {
                Certificate2 cert = this.Certificates[0];
                RSAParameters para;
                try
                {
                    para = this.GetSignerRsaParameters(cert);
                }
                catch (EngineException)
                {
                    return -1;
                }
                ByteBuffer decrypted = new ByteBuffer();
                this.RsaPublicDecrypt(para, signedHash, decrypted);
                byte[] value = decrypted.GetBytes();
                // Checks a short-form DigestInfo header: an outer SEQUENCE spanning the rest, an
                // AlgorithmIdentifier SEQUENCE, and an OID whose length plus 4 equals the
                // AlgorithmIdentifier length. For SHA256 the bytes start 30 31 30 0D 06 09, so
                // value[1] is 49 for 51 bytes and value[3] is 13 for a 9-byte OID.
                if (value.Length > 5)
                {
                    if (value[0] == 48 && value[1] == value.Length - 2)
                    {
                        if (value[2] == 48 && value[4] == 6)
                        {
                            if (value[3] == (value[5] & 255) + 4 && value.Length >= 6 + (value[5] & 255))
                            {
                                try
                                {
                                    AsnParser parser = new AsnParser(value);
                                    parser.BeginSequence();
                                    parser.BeginSequence();
                                    string hashName = ObjectIdentifiers.HashNameFromOid(parser.ReadOid());
                                    return PdfHelper.HashAlgorithmId(hashName);
                                }
                                catch (EngineException)
                                {
                                }
                            }
                        }
                    }
                }
                return -1;
            }
            return -1;
        }

        /// <summary>
        /// Computes b^e mod n and strips PKCS#1 v1.5 type 1 padding: leading zeros, a 01 byte, the
        /// FF bytes, then a 00 separator. c receives the remaining bytes, or stays empty when the
        /// layout does not match.
        /// </summary>
        private void RsaPublicDecrypt(RSAParameters a, byte[] b, ByteBuffer c)
        {
            c.Clear();
            BigNumber modulus = new BigNumber(1, a.Modulus);
            BigNumber exponent = new BigNumber(1, a.Exponent);
            BigNumber signature = new BigNumber(1, b);
            byte[] value = signature.ModPow(exponent, modulus).ToByteArray();
            int num = value.Length;
            int num2 = 0;
            while (num2 < num && value[num2] == 0)
            {
                num2++;
            }
            if (value[num2++] != 1)
            {
                return;
            }
            while (num2 < num && (value[num2] & 255) == 255)
            {
                num2++;
            }
            // Fewer than three bytes left, meaning the 00 separator plus at least two data bytes,
            // ends with an empty result.
            if (num2 + 2 >= num)
            {
                return;
            }
            if (value[num2++] != 0)
            {
                return;
            }
            c.AssignRange(value, num2, num - num2);
        }

        public static bool IsX509RsaSha1(string a)
        {
            return a.Equals("adbe.x509.rsa_sha1");
        }

        /// <summary>
        /// True for exactly the three recipient-based SubFilters that ApplyDictionaryExtras
        /// accepts.
        /// </summary>
        public static bool IsPkcs7Filter(string a)
        {
            return a.Equals("adbe.pkcs7.s3") || a.Equals("adbe.pkcs7.s4") || a.Equals("adbe.pkcs7.s5");
        }
    }
}
