namespace PdfSigning2
{
    using System;
    using System.IO;
	using nsoftware.Sys.Internal.Public;

    internal partial class SmimeProcessor
    {
        private SmimeProcessor2 processor;

        private event nsoftware.Sys.Internal.Public.SystemCrypto.CryptGetSignerCertificateCallbackDelegate signerCertificateCallback;

        public SmimeProcessor(SmimeProcessor2 processor)
        {
            this.processor = processor;
        }

        protected internal virtual void OnBeforeSign()
        {
        }

        /// <summary>
        /// Reads the stream to its end in 64 KiB chunks and returns every byte; an IOException is
        /// rethrown as EngineException.
        /// </summary>
        public static byte[] ReadStreamBytes(App.CertificateStorage.StreamAdapter input)
        {
            ByteBuffer2 buffer = new ByteBuffer2();
            int count = 0;
            byte[] chunk = new byte[65536];
            try
            {
                while ((count = input.Read(chunk)) > 0)
                {
                    buffer.AppendRange(chunk, 0, count);
                }
            }
            catch (IOException e)
            {
                throw new EngineException(e);
            }
            return buffer.ToArray();
        }

        protected internal virtual void OnBeforeEncrypt()
        {
        }

        /// <summary>
        /// Builds the MIME entity as headers, a blank line, then the body, and encrypts it for
        /// every recipient. When no headers are given, it defaults to plain ISO-8859-1 text in
        /// 8bit.
        /// </summary>
        public virtual void Encrypt(App.CertificateStorage.StreamAdapter input, App.CertificateStorage.StreamAdapter output, App.CertificateStorage.ObjectList inputHeaders, App.CertificateStorage.ObjectList outputHeaders)
        {
            this.CheckRecipientCertificate();
            App.CertificateStorage.ObjectList headers = inputHeaders.Clone() as App.CertificateStorage.ObjectList;
            if (headers.GetCount() == 0)
            {
                headers.Add(new TextPair("Content-Type", "text/plain; charset=\"iso-8859-1\""));
                headers.Add(new TextPair("Content-Transfer-Encoding", "8bit"));
            }
            // The header text and the blank-line CRLF are part of the encrypted bytes, so the
            // recipient gets a complete MIME part back.
            byte[] content = new ByteBuffer2().Append(StringHelper.GetBytes(this.processor.FormatHeaderList(headers))).Append(PdfConstants.Crlf).Append(ReadStreamBytes(input)).ToArray();
            byte[] encrypted = this.EncryptContent(content);
            // The digest is taken over the plaintext entity, not over the ciphertext.
            this.processor.ComputeDigest(content);
            content = null;
            this.processor.MimeHeaders = this.processor.FormatHeaderList(headers);
            outputHeaders.Clear();
            outputHeaders.Add(new TextPair("MIME-Version", "1.0"));
            outputHeaders.Add(new TextPair("Content-Type", "application/pkcs7-mime; smime-type=enveloped-data; name=\"smime.p7m\""));
            if (this.processor.ApplyBase64Encoding)
            {
                outputHeaders.Add(new TextPair("Content-Transfer-Encoding", "base64"));
            }
            outputHeaders.Add(new TextPair("Content-Disposition", "attachment; filename=\"smime.p7m\""));
            // In text mode the headers are written into the stream itself and the list is cleared,
            // so callers do not emit them a second time.
            if (this.processor.OutputAsText)
            {
                output.WriteString(this.processor.FormatHeaderList(outputHeaders) + "\r\n\r\n");
                outputHeaders.Clear();
            }
            if (this.processor.ApplyBase64Encoding)
            {
                output.Write(StringHelper.ToBase64(encrypted, 0, encrypted.Length));
                return;
            }
            output.Write(encrypted);
        }

        /// <summary>
        /// Produces either a detached multipart/signed message, when content encoding is enabled,
        /// or an opaque signed-data blob. Both require a signer certificate with a native handle.
        /// </summary>
        public virtual void Sign(App.CertificateStorage.StreamAdapter input, App.CertificateStorage.StreamAdapter output, App.CertificateStorage.ObjectList inputHeaders, App.CertificateStorage.ObjectList outputHeaders)
        {
            this.CheckDigitalId();
            MultipartBody body = this.processor.ContentWriter;
            body.StartAction(MultipartBody.ActionReset);
            body.SetBoundary("");
            body.GetPartList().Clear();
            body.GetPartList().Add(new MimePart());
            body.GetPartList().Add(new MimePart());
            // Clone() only counts the headers here; with none given, part 0 gets plain-text
            // defaults, otherwise the processor's header text is used.
            if ((inputHeaders.Clone() as App.CertificateStorage.ObjectList).GetCount() == 0)
            {
                body.GetPart(0).SetTransferEncodingIndex(0);
                body.GetPart(0).SetContentType("text/plain");
                body.GetPart(0).SetContentTypeParameters("charset=\"iso-8859-1\"");
            }
            else
            {
                body.GetPart(0).SetTransferEncodingIndex(3);
                body.GetPart(0).SetHeadersFromText(this.processor.GetContentHeaderText());
            }
            this.processor.MimeHeaders = body.GetPart(0).GetHeadersText();
            byte[] content;
            byte[] hash;
            if (this.processor.ContentEncodingEnabled)
            {
                body.SetBoundaryPrefix("boundary");
                // The micalg parameter is set only for the digest OIDs listed below; any other
                // digest leaves it off the Content-Type.
                string micalg = "";
                if (this.processor.DigestAlgorithm.Equals("1.3.14.3.2.26"))
                {
                    micalg = "; micalg=sha1";
                }
                else if (this.processor.DigestAlgorithm.Equals("1.2.840.113549.2.5"))
                {
                    micalg = "; micalg=md5";
                }
                else if (this.processor.DigestAlgorithm.Equals("2.16.840.1.101.3.4.2.1"))
                {
                    micalg = "; micalg=sha-256";
                }
                else if (this.processor.DigestAlgorithm.Equals("2.16.840.1.101.3.4.2.2"))
                {
                    micalg = "; micalg=sha-384";
                }
                else if (this.processor.DigestAlgorithm.Equals("2.16.840.1.101.3.4.2.3"))
                {
                    micalg = "; micalg=sha-512";
                }
                else if (this.processor.DigestAlgorithm.Equals("2.16.840.1.101.3.4.2.4"))
                {
                    micalg = "; micalg=sha-224";
                }
                body.SetContentType("multipart/signed; protocol=\"application/pkcs7-signature\"" + micalg);
                body.GetPart(0).SetContentBytes(ReadStreamBytes(input));
                body.GetPart(1).SetContentBytes(PdfConstants.EmptyBytes);
                if (this.processor.NoBase64Encoding)
                {
                    body.GetPart(1).SetTransferEncodingIndex(4);
                }
                else
                {
                    body.GetPart(1).SetTransferEncodingIndex(2);
                }
                body.GetPart(1).SetContentType("application/pkcs7-signature");
                body.GetPart(1).SetContentTypeParameters("name=\"smime.p7s\"");
                body.GetPart(1).SetContentDisposition("attachment; filename=\"smime.p7s\"");
                // Action 4 renders the body so the exact bytes of the first part, as they sit
                // between the boundaries, can be signed.
                body.StartAction(MultipartBody.ActionWriteBytes);
                ByteBuffer2 buffer = new ByteBuffer2();
                buffer.SetBytes(body.GetBodyBytes());
                byte[] boundary = StringHelper.GetBytes(body.GetBoundary());
                // The first part starts after the boundary text and its CRLF. The end offset drops
                // the CRLF and the "--" that come before the next boundary.
                int start = buffer.IndexOf(boundary) + body.GetBoundary().Length + 2;
                int end = buffer.IndexOfFrom(boundary, start) - 2 - 2;
                content = buffer.SubArray(start, end);
            }
            else
            {
                content = new ByteBuffer2().Append(StringHelper.GetBytes(body.GetPart(0).GetHeadersText())).Append(PdfConstants.Crlf).Append(ReadStreamBytes(input)).ToArray();
            }
            this.processor.ComputeDigest(content);
            hash = null;
            // A precomputed hash is passed only when HashAlgorithmId agrees with the digest OID;
            // otherwise null lets the native call hash the content itself.
            if (this.processor.HashAlgorithmId == 1 && this.processor.DigestAlgorithm.Equals("1.3.14.3.2.26"))
            {
                hash = this.processor.ComputedHash;
            }
            else if (this.processor.HashAlgorithmId == 2 && this.processor.DigestAlgorithm.Equals("1.2.840.113549.2.5"))
            {
                hash = this.processor.ComputedHash;
            }
            else if (this.processor.HashAlgorithmId == 4 && this.processor.DigestAlgorithm.Equals("2.16.840.1.101.3.4.2.1"))
            {
                hash = this.processor.ComputedHash;
            }
            else if (this.processor.HashAlgorithmId == 5 && this.processor.DigestAlgorithm.Equals("2.16.840.1.101.3.4.2.2"))
            {
                hash = this.processor.ComputedHash;
            }
            else if (this.processor.HashAlgorithmId == 6 && this.processor.DigestAlgorithm.Equals("2.16.840.1.101.3.4.2.3"))
            {
                hash = this.processor.ComputedHash;
            }
            else if (this.processor.HashAlgorithmId == 3 && this.processor.DigestAlgorithm.Equals("2.16.840.1.101.3.4.2.4"))
            {
                hash = this.processor.ComputedHash;
            }
            byte[] signature = SystemCrypto.SignMessageCore(content, hash, this.processor.SignerCertificate.GetNativeHandle(), this.processor.IncludeCertificates, StringHelper.GetBytes(this.processor.DigestAlgorithm), this.processor.ContentEncodingEnabled);
            if (this.processor.ContentEncodingEnabled)
            {
                ByteBuffer2 buffer = new ByteBuffer2();
                buffer.SetBytes(body.GetBodyBytes());
                // Cuts off the empty second part's trailing boundary ("\r\n--" + boundary +
                // "--\r\n" is boundary length + 8) so the signature can be appended in its place.
                buffer.Truncate(body.GetBodyBytes().Length - body.GetBoundary().Length - 8);
                buffer.Append(this.processor.NoBase64Encoding ? signature : StringHelper.ToBase64(signature, 0, signature.Length));
                buffer.Append(StringHelper.GetBytes("\r\n--" + body.GetBoundary() + "--\r\n"));
                if (this.processor.OutputAsText)
                {
                    string headerText = body.GetMainHeadersText();
                    output.WriteString(headerText);
                    // Makes sure the header block ends with exactly one blank line before the
                    // body, whatever line ending GetMainHeadersText returned.
                    if (!headerText.EndsWith("\r\n\r\n", StringComparison.Ordinal))
                    {
                        if (headerText.EndsWith("\r\n", StringComparison.Ordinal))
                        {
                            output.WriteString("\r\n");
                        }
                        else
                        {
                            output.WriteString("\r\n\r\n");
                        }
                    }
                }
                else
                {
                    this.processor.ParseResultHeaders(body.GetMainHeadersText());
                }
                output.Write(buffer.ToArray());
                return;
            }
            outputHeaders.Clear();
            outputHeaders.Add(new TextPair("MIME-Version", "1.0"));
            outputHeaders.Add(new TextPair("Content-Type", "application/pkcs7-mime; smime-type=signed-data; name=\"smime.p7m\""));
            if (this.processor.ApplyBase64Encoding)
            {
                outputHeaders.Add(new TextPair("Content-Transfer-Encoding", "base64"));
            }
            outputHeaders.Add(new TextPair("Content-Disposition", "attachment; filename=\"smime.p7m\""));
            if (this.processor.OutputAsText)
            {
                output.Write(StringHelper.GetBytes(this.processor.FormatHeaders(outputHeaders)));
                output.WriteString("\r\n\r\n");
                outputHeaders.Clear();
            }
            if (this.processor.ApplyBase64Encoding)
            {
                output.Write(StringHelper.ToBase64(signature, 0, signature.Length));
                return;
            }
            output.Write(signature);
        }

        /// <summary>
        /// Signs into memory as opaque signed-data, then encrypts that result. Encoding and text
        /// flags are forced off for the inner step and restored even if Sign throws.
        /// </summary>
        public virtual void SignAndEncrypt(App.CertificateStorage.StreamAdapter input, App.CertificateStorage.StreamAdapter output, App.CertificateStorage.ObjectList inputHeaders, App.CertificateStorage.ObjectList outputHeaders)
        {
            bool encodingEnabled = this.processor.ContentEncodingEnabled;
            bool outputAsText = this.processor.OutputAsText;
            MemoryStream memoryStream = new MemoryStream();
            App.CertificateStorage.ObjectList signedHeaders = new App.CertificateStorage.ObjectList();
            try
            {
                this.processor.ContentEncodingEnabled = false;
                this.processor.OutputAsText = false;
                this.Sign(input, App.CertificateStorage.StreamAdapter.FromStream(memoryStream), inputHeaders, signedHeaders);
            }
            finally
            {
                this.processor.ContentEncodingEnabled = encodingEnabled;
                this.processor.OutputAsText = outputAsText;
            }
            // Overrides MimeHeaders so they describe the inner signed-data part rather than the
            // original content.
            this.processor.MimeHeaders = "Content-Type: application/pkcs7-mime; smime-type=signed-data; name=\"smime.p7m\"\r\n";
            if (this.processor.ApplyBase64Encoding)
            {
                this.processor.MimeHeaders += "Content-Transfer-Encoding: base64\r\n";
            }
            this.processor.MimeHeaders += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n";
            // The stream is rewound so Encrypt reads the signature from the beginning.
            memoryStream.Position = 0L;
            this.Encrypt(App.CertificateStorage.StreamAdapter.FromStream(memoryStream), output, signedHeaders, outputHeaders);
        }

        /// <summary>
        /// Decrypts with keys from the signer certificate's store. The digest is taken over the raw
        /// input as received, before decoding.
        /// </summary>
        public virtual void Decrypt(App.CertificateStorage.StreamAdapter input, App.CertificateStorage.StreamAdapter output, App.CertificateStorage.ObjectList inputHeaders, App.CertificateStorage.ObjectList outputHeaders)
        {
            this.CheckDigitalId();
            byte[] data = ReadStreamBytes(input);
            MemoryStream memoryStream = new MemoryStream();
            this.DecryptContent(DecodeIfNeeded(data), memoryStream);
            this.processor.ComputeDigest(data);
            this.WriteDecryptedContent(memoryStream.ToArray(), App.CertificateStorage.StreamAdapter.ToStream(output));
        }

        /// <summary>
        /// Decrypts into memory first, then verifies the result as a separate message using the
        /// headers recovered during decryption.
        /// </summary>
        public virtual void DecryptAndVerify(App.CertificateStorage.StreamAdapter input, App.CertificateStorage.StreamAdapter output, App.CertificateStorage.ObjectList inputHeaders, App.CertificateStorage.ObjectList outputHeaders)
        {
            App.CertificateStorage.MemoryBuffer decrypted = new App.CertificateStorage.MemoryBuffer();
            App.CertificateStorage.ObjectList headers = new App.CertificateStorage.ObjectList();
            this.Decrypt(input, decrypted, inputHeaders, headers);
            App.CertificateStorage.ByteArrayStream decryptedStream = new App.CertificateStorage.ByteArrayStream(decrypted.ToArray());
            this.Verify(decryptedStream, output, headers, outputHeaders);
        }

        /// <summary>
        /// Verifies a signed message through CryptoAPI: a multipart/signed entity, whose first part
        /// is the signed content and whose second the detached signature, or an opaque signed-data
        /// blob. With a verified certificate set, that certificate is taken as the signer;
        /// otherwise the signer comes from the message. The signed entity is written out as
        /// Decrypt writes its result, and the signer becomes the verified certificate.
        /// </summary>
        public virtual void Verify(App.CertificateStorage.StreamAdapter input, App.CertificateStorage.StreamAdapter output, App.CertificateStorage.ObjectList inputHeaders, App.CertificateStorage.ObjectList outputHeaders)
        {
            byte[] data = ReadStreamBytes(input);
            byte[] signature = null;
            byte[] content = null;
            string boundary = GetBoundary(inputHeaders);
            if (boundary.Length > 0)
            {
                // The signed part runs from after the first boundary line to the CRLF before the
                // next boundary, the same bytes Sign signs.
                ByteBuffer2 buffer = new ByteBuffer2();
                buffer.SetBytes(data);
                byte[] marker = StringHelper.GetBytes("--" + boundary);
                int first = buffer.IndexOf(marker);
                int second = first < 0 ? -1 : buffer.IndexOfFrom(marker, first + marker.Length);
                int closing = second < 0 ? -1 : buffer.IndexOfFrom(marker, second + marker.Length);
                if (first < 0 || second < 0)
                {
                    throw new EngineException(10196, "Unable to verify signature: invalid multipart/signed message.");
                }
                int start = first + marker.Length + 2;
                content = buffer.SubArray(start, second - 2);
                byte[] part = buffer.SubArray(second + marker.Length + 2, closing < 0 ? buffer.GetLength() : closing - 2);
                int bodyStart = ByteBuffer2.IndexOf(part, PdfConstants.HeaderTerminator);
                signature = DecodeIfNeeded(bodyStart < 0 ? part : StringHelper.Range(part, bodyStart + 4, part.Length - bodyStart - 4));
            }
            else
            {
                signature = DecodeIfNeeded(data);
            }
            IntPtr signerArgument = IntPtr.Zero;
            SystemCrypto.CryptGetSignerCertificateCallbackDelegate callback = null;
            if (this.HasVerifiedCertificate())
            {
                this.signerCertificateCallback = this.GetSignerCertificate;
                callback = this.signerCertificateCallback;
                signerArgument = this.processor.VerifiedCertificate.GetNativeHandle();
            }
            byte[] signerCertificate;
            byte[] signed;
            try
            {
                signed = SystemCrypto.VerifyMessage(signature, content, callback, signerArgument, out signerCertificate);
            }
            catch (NSSystemException e)
            {
                throw new EngineException(e, 10196, "Unable to verify signature: " + e.Message);
            }
            this.processor.ComputeDigest(signed);
            if (signerCertificate.Length > 0)
            {
                this.processor.VerifiedCertificate = new Certificate2(signerCertificate);
            }
            this.WriteDecryptedContent(signed, App.CertificateStorage.StreamAdapter.ToStream(output));
        }

        /// <summary>
        /// The boundary of a multipart/signed Content-Type among the headers, or "".
        /// </summary>
        private static string GetBoundary(App.CertificateStorage.ObjectList headers)
        {
            for (int i = 0; i < headers.GetCount(); i++)
            {
                TextPair header = (TextPair)headers.GetItem(i);
                if (!header.GetName().Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string value = header.GetValue();
                if (value.IndexOf("multipart/signed", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return "";
                }
                int position = value.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
                if (position < 0)
                {
                    return "";
                }
                string boundary = value.Substring(position + 9).Trim();
                if (boundary.StartsWith("\"", StringComparison.Ordinal))
                {
                    int end = boundary.IndexOf('"', 1);
                    return end < 0 ? boundary.Substring(1) : boundary.Substring(1, end - 1);
                }
                int stop = boundary.IndexOfAny(new char[] { ';', ' ', '\t', '\r', '\n' });
                return stop < 0 ? boundary : boundary.Substring(0, stop);
            }
            return "";
        }

        /// <summary>
        /// Builds one native certificate context per recipient, stripping PEM armor when it is
        /// present; a recipient with no encoded bytes gets a zero context.
        /// </summary>
        private byte[] EncryptContent(byte[] content)
        {
            SMIMECryptProv provider = new SMIMECryptProv(this.processor.CspName);

            IntPtr[] certificateContexts = new IntPtr[processor.RecipientCertificates.GetCount()];
            for (int i = 0; i < processor.RecipientCertificates.GetCount(); i++)
            {
                if ((((Certificate2)this.processor.RecipientCertificates.GetItem(i)).GetEncodedCertificate() != null) && (((Certificate2)this.processor.RecipientCertificates.GetItem(i)).GetEncodedCertificate().Length != 0))
                {
                    byte[] encoded = ((Certificate2)this.processor.RecipientCertificates.GetItem(i)).GetEncodedCertificate();
                    ByteBuffer2 buffer = new ByteBuffer2().SetBytes(encoded);               
                    byte[] beginMarker = StringHelper.GetBytes("-----BEGIN CERTIFICATE-----");
                    int begin = buffer.IndexOf(beginMarker);
                    if (begin != -1)
                    {
                        byte[] endMarker = StringHelper.GetBytes("-----END CERTIFICATE-----");
                        int end = buffer.IndexOf(endMarker);
                        if (end != -1)
                        {
                            encoded = buffer.SubArray(begin + beginMarker.Length, end);
                        }
                    }
                    // Input made only of 7-bit bytes is taken for text and passed through Compress
                    // before the native context is built.
                    if (!HasHighBytes(encoded))
                    {
                        encoded = Compress(encoded);
                    }
                    // 0x10001 combines the X.509 and PKCS#7 encoding types; a null context is
                    // reported as 10280 together with the hex Win32 error.
                    certificateContexts[i] = WinSSL.CertCreateCertificateContext(0x10001, encoded, encoded.Length);
                    if (certificateContexts[i] == IntPtr.Zero)
                    {
                        throw new EngineException(10280, " Error " + RtlLib.GetLastError().ToString("x") + ".");
                    }
                }
                else
                {
                    certificateContexts[i] = IntPtr.Zero;
                }
            }
            byte[] bytesEnc;
            bytesEnc = SystemCrypto.EncryptData(StringHelper.GetBytes(this.processor.CipherAlgorithm), content, certificateContexts, this.processor.CipherKeySize, provider);
            return bytesEnc;
        }

        /// <summary>
        /// Opens the signer certificate's store for private-key lookup and always closes it, even
        /// when decryption throws.
        /// </summary>
        private void DecryptContent(byte[] data, Stream output)
        {
            CertificateStore2 store = new CertificateStore2();
            store.WriteDocumentPage(this.processor.SignerCertificate.GetStoreType(), this.processor.SignerCertificate.GetStoreNameBytes(), this.processor.SignerCertificate.GetStorePassword());
            IntPtr hStore = store.GetStoreHandle();
            if (hStore == IntPtr.Zero)
            {
                throw new EngineException(271, "Error opening certificate store.");
            }

            try
            {
                byte[] bytesDec = SystemCrypto.DecryptData(data, hStore);
                output.Write(bytesDec, 0, bytesDec.Length);
            }
            finally
            {
                store.CloseDocument();
            }
        }

        /// <summary>
        /// Returns the certificate it is given unchanged.
        /// </summary>
        private IntPtr GetSignerCertificate(IntPtr certificate, uint flags, IntPtr chainContext, IntPtr parameters)
        {
            return certificate;
        }

        internal static bool HasHighBytes(byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] > 127)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks at the first 5000 (0x1388) bytes only. Any control byte other than space, CR, LF
        /// or tab, any byte below '+', or any byte above 'z' marks the data as binary, and it is
        /// returned untouched.
        /// </summary>
        internal static byte[] CompressIfBinary(byte[] data)
        {
            int limit = 0x1388;
            if (data.Length < 0x1388)
            {
                limit = data.Length;
            }
            for (int i = 0; i < limit; i++)
            {
                if (((data[i] < 0x2b) && (data[i] != 0x20) && (data[i] != 13) && (data[i] != 10) && (data[i] != 9)) || (data[i] > 0x7a))
                {
                    return data;
                }
            }
            return Compress(data);
        }

        internal static byte[] Compress(byte[] data)
        {
            CopyContext context = new CopyContext(null, new object());
            context.SetInput(data);
            context.SetFormat(CopyContext.FormatBase64);
            return context.Decode();
       }

        internal static byte[] CompressRange(byte[] data, int offset, int count)
        {
            CopyContext context = new CopyContext(null, new object());
            context.SetInput(data, offset, count);
            context.SetFormat(CopyContext.FormatBase64);
            return context.Encode();
        }

        private void CheckDigitalId()
        {
            if (this.processor.SignerCertificate.GetNativeHandle() == IntPtr.Zero)
            {
                throw new EngineException(10222, "The digital id could not be found.");
            }
        }

        private void CheckRecipientCertificate()
        {
            if (((Certificate2)this.processor.RecipientCertificates.GetItem(0)).GetEncodedCertificate() == null)
            {
                throw new EngineException(10199, "The encryption certificate(s) could not be found.");
            }
        }

        /// <summary>
        /// True only when a verified certificate exists and has a live native handle.
        /// </summary>
        private bool HasVerifiedCertificate()
        {
            if ((this.processor.VerifiedCertificate == null) || (this.processor.VerifiedCertificate.GetNativeHandle() == IntPtr.Zero))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Splits the decrypted MIME entity at the first CRLFCRLF: the header text, without its
        /// final CRLF, goes to ParseResultHeaders and the rest is written out.
        /// </summary>
        private void WriteDecryptedContent(byte[] data, Stream output)
        {
            ByteBuffer2 buffer = new ByteBuffer2();
            buffer.SetBytes(data);
            int bodyStart = buffer.IndexOf(PdfConstants.HeaderTerminator);
            bodyStart = (bodyStart == -1) ? 0 : (bodyStart + 4);
            if (bodyStart >= 2)
            {
                this.processor.ParseResultHeaders(StringHelper.GetString(buffer.SubArray(0, bodyStart - 2)));
            }
            byte[] body = buffer.TailFrom(bodyStart);
            // When nothing follows the separator and the leading text does not look like headers,
            // the whole buffer is treated as the body and the headers are reset.
            if (body.Length == 0 && !MimeSecurityReader.LooksLikeHeaderBlock(buffer.SubArray(0, bodyStart - 2), true))
            {
                body = buffer.ToArray();
                this.processor.ParseResultHeaders("");
            }
            output.Write(body, 0, body.Length);
        }
        /// <summary>
        /// Uses the same 5000-byte text test as CompressIfBinary. Binary input goes through
        /// ToBinary; otherwise it is decoded as base64.
        /// </summary>
        internal static byte[] DecodeIfNeeded(byte[] data)
        {
            int limit = 5000;
            if (data.Length < limit)
            {
                limit = data.Length;
            }
            for (int i = 0; i < limit; i++)
            {
                if (((data[i] < 0x2b) && (data[i] != 0x20) && (data[i] != 13) && (data[i] != 10) && (data[i] != 9)) || (data[i] > 0x7a))
                {
                    return StringHelper.ToBinary(data);
                }
            }
            return StringHelper.DecodeBase64(data);
        }
    }
}
