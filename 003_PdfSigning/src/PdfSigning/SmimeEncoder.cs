using System;
using System.Globalization;
using App.Core;

namespace PdfSigning
{
    #nullable disable
    /// <summary>
    /// Builds a chain of wrapping streams that turns plain input into S/MIME output: optional
    /// compression, a detached or embedded signature, then optional encryption. After
    /// CreateEncodingStream, GetMimeHeaders returns the headers of the outermost stage.
    /// </summary>
    internal class SmimeEncoder : ExpectSession
    {
        public const string InputSuffix = ".input";
        public const string EncryptSuffix = ".encrypt";
        public const string CompressSuffix = ".compress";
        public const string SignSuffix = ".sign";
        public const int LogOff = 0;
        public const int LogInfo = 1;
        public const int LogVerbose = 2;
        private bool includeSignerCertificate = false;
        private bool compressing = false;
        private bool detachedSignature = true;
        private bool encrypting = false;
        private bool useOaep = false;
        private bool useStrongCipher = true;
        private bool enableCipherAuth = true;
        private bool includeSignedAttributes = false;
        private bool signing = false;
        private bool compressBeforeSigning = false;
        private bool decodeTransferEncoding = false;
        private bool useRandomIv = true;
        private bool preserveHeaders = false;
        private int keyLength = 0;
        private int digestAlgorithmId = 0;
        private int encryptionFlags = 0;
        private int embedSignedContent = 0;
        private string hashAlgorithm = "sha256";
        private string signerIdentity = "";
        private string recipientIdentity = "";
        private string contentTypeOid = "1.2.840.113549.1.7.1";
        private string signatureDescription = "";
        private string mimeHeaders = "";
        private string algorithm = "";
        private string digestName = "";
        private ObjectList recipients = new ObjectList();
        private ObjectList certificates = new ObjectList();
        private DigestVerifyingStream digestStream = null;
        private IFileWriter logger = null;

        internal SmimeEncoder(object _owner)
            : base(_owner)
        {
        }

        /// <summary>
        /// Restores the per-message settings to their field defaults. digestAlgorithmId,
        /// encryptionFlags, embedSignedContent, contentTypeOid, signatureDescription and
        /// decodeTransferEncoding are not touched, so they carry over to the next message.
        /// </summary>
        public void Reset()
        {
            this.includeSignerCertificate = false;
            this.compressing = false;
            this.detachedSignature = true;
            this.encrypting = false;
            this.useOaep = false;
            this.useStrongCipher = true;
            this.enableCipherAuth = true;
            this.includeSignedAttributes = false;
            this.signing = false;
            this.compressBeforeSigning = false;
            this.useRandomIv = true;
            this.hashAlgorithm = "sha256";
            this.signerIdentity = "";
            this.recipientIdentity = "";
            this.preserveHeaders = false;
            this.mimeHeaders = "";
            this.algorithm = "";
            this.keyLength = 0;
            this.digestName = "";
            // Recipients get a new list, but certificates are cleared in place, so a list passed
            // to SetCertificates is emptied for its caller too.
            this.recipients = new ObjectList();
            this.certificates.Clear();
            this.digestStream = (DigestVerifyingStream)null;
            this.logger = (IFileWriter)null;
        }

        public byte[] GetEncryptedOutput()
        {
            // Returns null until CreateEncodingStream has run.
            return this.digestStream == null ? (byte[])null : this.digestStream.GetEncodedDigest();
        }

        public byte[] GetSignatureBytes()
        {
            // Unlike GetEncryptedOutput, this has no null check and throws if no encoding stream
            // has been built yet.
            return this.digestStream.GetDigest();
        }

        public ObjectList GetRecipients()
        {
            return this.recipients;
        }

        public void SetRecipients(ObjectList _list)
        {
            this.recipients = _list;
        }

        public Certificate2 GetPrimaryCertificate()
        {
            // Slot 0 holds the primary certificate, slot 1 the secondary. Either getter returns
            // null when its slot does not exist yet.
            return this.certificates.Count <= 0 ? (Certificate2)null : (Certificate2)this.certificates[0];
        }

        public Certificate2 GetSecondaryCertificate()
        {
            return this.certificates.Count <= 1 ? (Certificate2)null : (Certificate2)this.certificates[1];
        }

        public void SetSecondaryCertificate(Certificate2 _certificate)
        {
            if (_certificate == null)
                return;
            // Pads with nulls so that index 1 exists. Setting only a secondary certificate
            // therefore leaves a null primary in slot 0.
            while (this.certificates.Count < 2)
                this.certificates.Add((object)null);
            this.certificates.SetAt(_certificate, 1);
        }

        public void SetPrimaryCertificate(Certificate2 _certificate)
        {
            if (_certificate == null)
                return;
            // On an empty list, Add creates slot 0; otherwise the value is written at index 0
            // through SetAt.
            if (this.certificates.Count == 0)
                this.certificates.Add((object)_certificate);
            else
                this.certificates.SetAt(_certificate, 0);
        }

        public void SetCertificates(ObjectList _list)
        {
            this.certificates = _list;
        }

        public ObjectList GetCertificates()
        {
            return this.certificates;
        }

        public int GetDigestAlgorithmId()
        {
            return this.digestAlgorithmId;
        }

        public void SetDigestAlgorithmId(int _value)
        {
            this.digestAlgorithmId = _value;
        }

        public int GetEncryptionFlags()
        {
            return this.encryptionFlags;
        }

        public void SetEncryptionFlags(int _value)
        {
            this.encryptionFlags = _value;
        }

        public void SetContentTypeOid(string _value)
        {
            this.contentTypeOid = _value;
        }

        public string GetContentTypeOid()
        {
            return this.contentTypeOid;
        }

        public int GetEmbedSignedContent()
        {
            return this.embedSignedContent;
        }

        public void SetEmbedSignedContent(int _value)
        {
            this.embedSignedContent = _value;
        }

        public string GetAlgorithmName()
        {
            string name = AlgorithmOid.OidToName(this.algorithm);
            // Block ciphers get their mode and key size appended. For example, an AES name with
            // keyLength 192 becomes the name followed by "CBC192".
            if (!StringUtil.IsNullOrEmptyText(name) && (StringUtil._H5A(name, "AES") || StringUtil._H5A(name, "RC2")))
                name = name + "CBC" + this.keyLength.ToString();
            return name;
        }

        public void SetAlgorithm(string _value)
        {
            // Input is upper-cased with the invariant culture before matching, so "aescbc256" and
            // "AESCBC256" give the same result.
            this.algorithm = StringUtil.Normalize(_value.ToUpper(CultureInfo.InvariantCulture));
            // A bare RC2 OID takes the 128-bit RC2 branch.
            if (this.algorithm.Equals("RC2CBC40"))
                this.keyLength = 40;
            else if (this.algorithm.Equals("RC2CBC64"))
                this.keyLength = 64;
            else if (this.algorithm.Equals("RC2CBC128") || this.algorithm.Equals("1.2.840.113549.3.2"))
                this.keyLength = 128;
            else if (this.algorithm.Equals("AESCBC128") || this.algorithm.Equals("2.16.840.1.101.3.4.1.2"))
                this.keyLength = 128;
            else if (this.algorithm.Equals("AESCBC192") || this.algorithm.Equals("2.16.840.1.101.3.4.1.22"))
                this.keyLength = 192;
            else if (this.algorithm.Equals("AESCBC256") || this.algorithm.Equals("2.16.840.1.101.3.4.1.42"))
                this.keyLength = 256;
            else if (this.algorithm.Equals("AESGCM") || this.algorithm.Equals("AESGCM128") || this.algorithm.Equals("2.16.840.1.101.3.4.1.6"))
                this.keyLength = 128;
            else if (this.algorithm.Equals("AESGCM192") || this.algorithm.Equals("2.16.840.1.101.3.4.1.26"))
                this.keyLength = 192;
            else if (this.algorithm.Equals("AESGCM256") || this.algorithm.Equals("2.16.840.1.101.3.4.1.46"))
                this.keyLength = 256;
            else
                this.keyLength = 0;
            // The name is turned into an OID only after the key length has been taken from it. The
            // OID form alone no longer tells the key sizes apart.
            this.algorithm = AlgorithmOid.NameToOid(this.algorithm);
            // A recognised RC2 or AES-128-CBC OID that did not match any name above falls back to
            // 128 bits.
            if ((this.algorithm.Equals("1.2.840.113549.3.2") || this.algorithm.Equals("2.16.840.1.101.3.4.1.2")) && this.keyLength == 0)
                this.keyLength = 128;
        }

        public bool GetUseOaep()
        {
            return this.useOaep;
        }

        public void SetUseOaep(bool _value)
        {
            this.useOaep = _value;
        }

        public void SetDecodeTransferEncoding(bool _value)
        {
            this.decodeTransferEncoding = _value;
        }

        public void SetHashAlgorithm(string _value)
        {
            this.hashAlgorithm = _value;
        }

        public string GetHashAlgorithm()
        {
            return this.hashAlgorithm;
        }

        public string GetSignerIdentity()
        {
            return this.signerIdentity;
        }

        public void SetSignerIdentity(string _value)
        {
            this.signerIdentity = _value;
        }

        public void SetRecipientIdentity(string _value)
        {
            this.recipientIdentity = _value;
        }

        public string GetRecipientIdentity()
        {
            return this.recipientIdentity;
        }

        public bool GetIncludeSignerCertificate()
        {
            return this.includeSignerCertificate;
        }

        public void SetIncludeSignerCertificate(bool _value)
        {
            this.includeSignerCertificate = _value;
        }

        public void SetDetachedSignature(bool _value)
        {
            this.detachedSignature = _value;
        }

        public void SetUseStrongCipher(bool _value)
        {
            this.useStrongCipher = _value;
        }

        public void SetEnableCipherAuth(bool _value)
        {
            this.enableCipherAuth = _value;
        }

        public void SetIncludeSignedAttributes(bool _value)
        {
            this.includeSignedAttributes = _value;
        }

        public string GetDigestName()
        {
            return this.digestName;
        }

        public void SetDigestName(string _value)
        {
            this.digestName = _value;
        }

        public void SetKeyMaterial(string _first, string _second, string _third, string _fourth)
        {
            // Passes the four values straight to the digest stream, so CreateEncodingStream must
            // have run first or this throws.
            this.digestStream.SetMdnData(_first, _second, _third, _fourth);
        }

        public string GetMimeHeaders()
        {
            return this.mimeHeaders;
        }

        public bool GetCompressBeforeSigning()
        {
            return this.compressBeforeSigning;
        }

        public void SetCompressBeforeSigning(bool _value)
        {
            this.compressBeforeSigning = _value;
        }

        public void SetLogger(IFileWriter _logger)
        {
            this.logger = _logger;
        }

        public bool IsLoggingEnabled()
        {
            // Logging counts as enabled only when a writer is set and it reports IsComplete.
            return this.logger != null && this.logger.IsComplete();
        }

        public bool GetUseRandomIv()
        {
            return this.useRandomIv;
        }

        public void SetUseRandomIv(bool _value)
        {
            this.useRandomIv = _value;
        }

        public void SetPreserveHeaders(bool _value)
        {
            this.preserveHeaders = _value;
        }

        public bool GetPreserveHeaders()
        {
            return this.preserveHeaders;
        }

        public void SetSignatureDescription(string _value)
        {
            this.signatureDescription = _value;
        }

        /// <summary>
        /// Stages wrap each other from the inside out, in this order: input logging, transfer
        /// decoding, digest, early compression, signing, late compression, encryption. mimeHeaders
        /// is overwritten at each stage, so it ends up describing the outermost stage.
        /// </summary>
        public ByteStream CreateEncodingStream(ByteStream _input, bool _encrypt, bool _compress, bool _sign, string _headers, bool _base64, int _hashId)
        {
            if (!StringUtil.IsNullOrEmptyText(_headers))
                Log(this.logger, LogVerbose, "Input headers: " + _headers);
            bool useBase64 = _base64;
            this.encrypting = _encrypt;
            this.compressing = _compress;
            this.signing = _sign;
            // A hash id of 0 means "use digestName". GetHashId throws if that name is not
            // recognised.
            if (_sign && _hashId == 0)
                _hashId = GetHashId(this.digestName);
            if (this.IsLoggingEnabled())
                _input = (ByteStream)new HeaderInjectingStream(_input, this.logger, ".input", _headers);
            if (this.decodeTransferEncoding)
            {
                // The header match is case-insensitive but needs exactly one space after the
                // colon. The base64 branch wraps the input in Base64EncodeStream.
                if (_headers.ToLower(CultureInfo.InvariantCulture).Contains("content-transfer-encoding: base64"))
                    _input = (ByteStream)new Base64EncodeStream(_input);
                else if (_headers.ToLower(CultureInfo.InvariantCulture).Contains("content-transfer-encoding: quoted-printable"))
                    _input = (ByteStream)new QuotedPrintableEncodingStream(_input);
            }
            // This digest stream sees the possibly decoded input and the original headers.
            // GetSignatureBytes and GetEncryptedOutput read from it.
            this.digestStream = new DigestVerifyingStream(_input, _headers, _hashId);
            ByteStream _output = (ByteStream)this.digestStream;
            this.mimeHeaders = "";
            if (_compress && this.compressBeforeSigning)
            {
                Log(this.logger, LogVerbose, "Compression enabled");
                Log(this.logger, LogInfo, "Beginning compression");
                _output = (ByteStream)new CmsCompressionStream(_output, this.mimeHeaders, this.logger);
                // Base64 applies here only when compression is the final stage. A later signing or
                // encryption stage encodes the result itself.
                useBase64 = _base64 && !_sign && !_encrypt;
                this.mimeHeaders = "Content-Type: application/pkcs7-mime; smime-type=compressed-data; name=\"smime.p7z\"\r\n";
                this.mimeHeaders += "Content-Disposition: attachment; filename=smime.p7z\r\n";
                this.mimeHeaders = this.mimeHeaders + "Content-Transfer-Encoding: " + (useBase64 ? "base64" : "binary") + "\r\n\r\n";
                if (useBase64)
                    _output = (ByteStream)new Base64EncodeStream(_output);
                if (this.IsLoggingEnabled())
                    _output = (ByteStream)new HeaderInjectingStream(_output, this.logger, ".compress", this.mimeHeaders);
                // Swapping the digest stream makes signing cover the compressed MIME part.
                // GetSignatureBytes then reflects that part, not the raw input.
                this.digestStream = new DigestVerifyingStream(_output, this.mimeHeaders, _hashId);
            }
            if (_sign)
            {
                string _micAlg = SmimeEncoder.GetHashName(_hashId);
                // Embedded signing output is base64 only when no later stage wraps it: no
                // encryption, and no compression after signing.
                useBase64 = _base64 && !_encrypt && (!_compress || this.compressBeforeSigning);
                Log(this.logger, LogInfo, "Beginning signing");
                if (this.detachedSignature)
                {
                    Log(this.logger, LogVerbose, "Signature detached");
                    string _boundary = this.GenerateBoundary();
                    Log(this.logger, LogVerbose, "Generated boundary: " + _boundary);
                    // The detached stream reads digestStream rather than _output. This relies on
                    // digestStream having been swapped to the compressed part when compression
                    // comes first.
                    _output = (ByteStream)new DetachedSignStream((ByteStream)this.digestStream, _boundary, this.includeSignerCertificate, this.useStrongCipher, this.enableCipherAuth, this.includeSignedAttributes, _hashId, this.certificates, this.useRandomIv, this.preserveHeaders, this.digestAlgorithmId);
                    ((DetachedSignStream)_output).SetContentType(this.contentTypeOid);
                    ((DetachedSignStream)_output).SetSignWholeMessage(this.embedSignedContent != 0);
                    ((DetachedSignStream)_output).SetSmimeCapabilities(this.signatureDescription);
                    this.mimeHeaders = "MIME-Version: 1.0\r\n";
                    // micalg takes the same name GetHashName gives, for example "sha-256" for hash
                    // id 4.
                    this.mimeHeaders = this.mimeHeaders + "Content-Type: multipart/signed; protocol=\"application/pkcs7-signature\"; micalg=" + _micAlg + "; boundary=\"" + _boundary + "\"\r\n\r\n";
                }
                else
                {
                    Log(this.logger, LogVerbose, "Signature non-detached");
                    _output = (ByteStream)new CmsSigningStream((ByteStream)this.digestStream, this.useStrongCipher, this.enableCipherAuth, this.includeSignedAttributes, _hashId, this.certificates, this.useRandomIv, this.preserveHeaders, this.digestAlgorithmId, this.contentTypeOid, this.logger);
                    this.mimeHeaders = "MIME-Version: 1.0\r\n";
                    this.mimeHeaders += "Content-Type: application/pkcs7-mime; smime-type=signed-data; name=\"smime.p7m\"\r\n";
                    if (useBase64)
                        this.mimeHeaders += "Content-Transfer-Encoding: base64\r\n";
                    this.mimeHeaders += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n\r\n";
                    if (useBase64)
                        _output = (ByteStream)new Base64EncodeStream(_output);
                }
                if (this.IsLoggingEnabled())
                    _output = (ByteStream)new HeaderInjectingStream(_output, this.logger, ".sign", this.mimeHeaders);
            }
            if (_compress && !this.compressBeforeSigning)
            {
                Log(this.logger, LogVerbose, "Compression enabled");
                Log(this.logger, LogInfo, "Beginning compression");
                _output = (ByteStream)new CmsCompressionStream(_output, this.mimeHeaders, this.logger);
                // Compression after signing takes the headers built so far, so the signed MIME
                // part is compressed whole.
                useBase64 = _base64 && !_encrypt;
                this.mimeHeaders = "Content-Type: application/pkcs7-mime; smime-type=compressed-data; name=\"smime.p7z\"\r\n";
                this.mimeHeaders += "Content-Disposition: attachment; filename=smime.p7z\r\n";
                this.mimeHeaders = this.mimeHeaders + "Content-Transfer-Encoding: " + (useBase64 ? "base64" : "binary") + "\r\n\r\n";
                if (useBase64)
                    _output = (ByteStream)new Base64EncodeStream(_output);
                if (this.IsLoggingEnabled())
                    _output = (ByteStream)new HeaderInjectingStream(_output, this.logger, ".compress", this.mimeHeaders);
            }
            if (_encrypt)
            {
                Log(this.logger, LogInfo, "Beginning encryption");
                // The envelope receives the current headers, so the whole inner MIME part, headers
                // included, is encrypted. All recipients in the list are passed.
                _output = (ByteStream)new EnvelopedStream(_output, this.mimeHeaders, this.recipients, this.recipients.Count, this.algorithm, this.keyLength, this.useOaep, this.hashAlgorithm, this.signerIdentity, this.recipientIdentity, this.encryptionFlags, this.logger);
                this.mimeHeaders = "MIME-Version: 1.0\r\n";
                this.mimeHeaders += "Content-Type: application/pkcs7-mime; smime-type=enveloped-data; name=\"smime.p7m\"\r\n";
                // Encryption is always the outermost stage, so the caller's base64 choice applies
                // to it directly.
                if (_base64)
                    this.mimeHeaders += "Content-Transfer-Encoding: base64\r\n";
                this.mimeHeaders += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n\r\n";
                // The three GCM OIDs produce authenticated encryption, which needs smime-type
                // authEnveloped-data rather than enveloped-data.
                if (StringUtil._H5A(this.algorithm, "2.16.840.1.101.3.4.1.6") || StringUtil._H5A(this.algorithm, "2.16.840.1.101.3.4.1.26") || StringUtil._H5A(this.algorithm, "2.16.840.1.101.3.4.1.46"))
                    this.mimeHeaders = this.mimeHeaders.Replace("smime-type=enveloped-data", "smime-type=authEnveloped-data");
                if (_base64)
                    _output = (ByteStream)new Base64EncodeStream(_output);
                if (this.IsLoggingEnabled())
                    _output = (ByteStream)new HeaderInjectingStream(_output, this.logger, ".encrypt", this.mimeHeaders);
            }
            return _output;
        }

        public byte[] SignBytes(byte[] _data)
        {
            int _hashId = GetHashId(this.digestName);
            // Hashes the data first and signs that digest. The description and attribute sets are
            // left empty here, unlike ProcessBytes.
            return DetachedSignStream.BuildSignedData(CryptoEngine.ComputeHash(SmimeEncoder.GetHashName(_hashId), _data), this.certificates, _hashId, this.useStrongCipher, this.enableCipherAuth, this.includeSignedAttributes, this.useRandomIv, this.preserveHeaders, this.digestAlgorithmId, this.contentTypeOid, this.logger, "", null, null);
        }

        /// <summary>
        /// With _isHash set, _data must already be a digest made with the algorithm from
        /// digestName. This only holds for detached mode, because embedded mode always hashes _data
        /// again.
        /// </summary>
        public byte[] ProcessBytes(byte[] _data, bool _isHash, AttributeSet _signedAttributes, AttributeSet _unsignedAttributes)
        {
            int _hashId = GetHashId(this.digestName);
            if (this.detachedSignature)
            {
                byte[] _toSign = _data;
                if (!_isHash)
                    _toSign = CryptoEngine.ComputeHash(SmimeEncoder.GetHashName(_hashId), _data);
                return DetachedSignStream.BuildSignedData(_toSign, this.certificates, _hashId, this.useStrongCipher, this.enableCipherAuth, this.includeSignedAttributes, this.useRandomIv, this.preserveHeaders, this.digestAlgorithmId, this.contentTypeOid, this.logger, this.signatureDescription, _signedAttributes, _unsignedAttributes);
            }
            byte[] _hash = CryptoEngine.ComputeHash(SmimeEncoder.GetHashName(_hashId), _data);
            return CmsSigningStream.Sign(_data, _hash, this.useStrongCipher, this.enableCipherAuth, this.includeSignedAttributes, _hashId, this.certificates, this.useRandomIv, this.preserveHeaders, this.digestAlgorithmId, this.contentTypeOid, true, _signedAttributes, _unsignedAttributes, this.logger);
        }

        /// <summary>
        /// Name matching ignores case, but OIDs must match exactly. A plain "sha256" is not
        /// accepted; only "sha-256" or its OID.
        /// </summary>
        private static int GetHashId(string _name)
        {
            if (_name.ToLower(CultureInfo.InvariantCulture).Equals("sha1") || _name.ToLower(CultureInfo.InvariantCulture).Equals("sha-1") || _name.Equals("1.3.14.3.2.26"))
                return 1;
            if (_name.ToLower(CultureInfo.InvariantCulture).Equals("md5") || _name.Equals("1.2.840.113549.2.5"))
                return 2;
            if (_name.ToLower(CultureInfo.InvariantCulture).Equals("sha-256") || _name.Equals("2.16.840.1.101.3.4.2.1"))
                return 4;
            if (_name.ToLower(CultureInfo.InvariantCulture).Equals("sha-384") || _name.Equals("2.16.840.1.101.3.4.2.2"))
                return 5;
            if (_name.ToLower(CultureInfo.InvariantCulture).Equals("sha-512") || _name.Equals("2.16.840.1.101.3.4.2.3"))
                return 6;
            if (_name.ToLower(CultureInfo.InvariantCulture).Equals("sha-224") || _name.Equals("2.16.840.1.101.3.4.2.4"))
                return 3;
            throw new PdfException(10194, "Unrecognized hash algorithm.");
        }

        /// <summary>
        /// This is the inverse of GetHashId. An unknown id gives an empty string, which then
        /// reaches micalg and ComputeHash.
        /// </summary>
        private static string GetHashName(int _hashId)
        {
            string name = "";
            if (_hashId == 1)
                name = "sha1";
            else if (_hashId == 2)
                name = "md5";
            else if (_hashId == 4)
                name = "sha-256";
            else if (_hashId == 5)
                name = "sha-384";
            else if (_hashId == 6)
                name = "sha-512";
            else if (_hashId == 3)
                name = "sha-224";
            return name;
        }

        private string GenerateBoundary()
        {
            // Seeds the writer with this instance's hash code so the boundary varies between
            // encoders. Any PdfException from the extra writes is ignored, and the boundary is
            // still built from whatever the writer returns.
            DigestWriter writer = new DigestWriter((string)null, new object());
            writer.SetInput(StringUtil.IntToBytes(this.GetHashCode()));
            try
            {
                writer.SetFormat(1);
                writer.SetLineBreak(2);
            }
            catch (PdfException)
            {
            }
            return "boundary" + StringUtil.BytesAsText(writer.Encode());
        }

        private static void Log(IFileWriter _logger, int _level, string _message)
        {
            // A message is written only when the writer's level (GetPosition) is at least the
            // message level. LogOff (0) therefore never matches an Info or Verbose message.
            if (_logger != null && _logger.GetPosition() >= _level && _logger.IsComplete())
                _logger.SetNamedValue(_level, _message, "INFO");
        }
    }
}
