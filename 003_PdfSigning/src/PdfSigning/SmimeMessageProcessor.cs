/*
 * Turns a body stream into S/MIME output and back, reading every setting from, and writing results
 * into, the one SmimeMessage it wraps. Encrypt and Sign each read the whole input, build the inner
 * MIME entity, compute the digest over it, and then write the outer headers into either the stream
 * or the mimeOut list, followed by raw or base64 content. Sign builds a multipart/signed document
 * when UseSigning is set and an application/pkcs7-mime signed-data body otherwise. SignThenEncrypt
 * runs Sign into memory with two flags forced off and feeds the result to Encrypt, while
 * DecryptAndVerify runs Decrypt into memory and passes the result to Verify.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

using App.Core;
using nsoftware.Sys.Internal.Public;

namespace PdfSigning
{
    internal partial class SmimeMessageProcessor
    {
        /// <summary>
        /// Shared with the caller: ContentHeaders, the digest and the output headers set here are
        /// read back from this object after each call.
        /// </summary>
        private SmimeMessage message;
        public SmimeMessageProcessor(SmimeMessage p)
        {
            message = p;

        }

        event SystemCrypto.CryptGetSignerCertificateCallbackDelegate SignerCertificateCallback;

        protected internal virtual void OnProcessing()
        {
        }

        /// <summary>
        /// Reads from the current position to the end in 64 KiB chunks until Read returns zero or
        /// less. Nothing is rewound, so a caller reusing a stream must reset its position first.
        /// Only IOException is wrapped in PdfException; any other exception passes through.
        /// </summary>
        public static byte[] ReadStreamBytes(ByteStream stream)
        {

            ByteBuffer DataHolder = new ByteBuffer();
            int read = 0;
            byte[] buffer = new byte[65536];
            try {
                while ((read = stream.Read(buffer)) > 0)
                {
                    DataHolder.Write(buffer, 0, read);
                }
            } catch (IOException ex) {
                throw new PdfException(ex);
            }
            return DataHolder.ToArray();

        }

        /// <summary>
        /// Same loop and rules as ReadStreamBytes, with awaited reads.
        /// </summary>
        public static async System.Threading.Tasks.Task<byte[]> ReadStreamBytesAsync(ByteStream stream)

        {

            ByteBuffer DataHolder = new ByteBuffer();
            int read = 0;
            byte[] buffer = new byte[65536];
            try {

                while ((read = await stream.ReadAsync(buffer)) > 0)
                {
                    DataHolder.Write(buffer, 0, read);
                }
            } catch (IOException ex) {
                throw new PdfException(ex);
            }

            return DataHolder.ToArray();

        }

        protected internal virtual void OnProcessed()
        {
        }



        public virtual void Encrypt(ByteStream stream, ByteStream strmOut, ObjectList mimeSrc, ObjectList mimeOut)
        {

            // Fails with EncryptionCertNotFound before any input is read when the first encryption
            // certificate has no raw data.
            EnsureEncryptionCertificates();
            ObjectList entityHeaders = ((ObjectList)mimeSrc.Clone());
            // With no source headers, the entity is labelled as 8-bit text/plain in iso-8859-1.
            // The defaults go into the list returned by Clone, not into mimeSrc.
            if (entityHeaders.GetCount() == 0)
            {
                entityHeaders.Add(new NameWithText("Content-Type", "text/plain; charset=\"iso-8859-1\""));
                entityHeaders.Add(new NameWithText("Content-Transfer-Encoding", "8bit"));
            }
            // The encrypted entity is the header text, a CRLF and the full body, so a complete
            // MIME entity comes out of decryption.
            byte[] buffer = new ByteBuffer().Append(StringUtil.GetBytes(message.HeadersToString(entityHeaders))).Append(SecurityProviderBase.CrLfBytes).Append(ReadStreamBytes(stream)).ToArray();
            byte[] encryptedData = EncryptData(buffer);
            // The digest covers the plaintext entity, not the encrypted bytes.
            message.ComputeDigest(buffer);
            buffer = null;


            message.ContentHeaders = message.HeadersToString(entityHeaders);
            // mimeOut is replaced, not appended to, with the outer enveloped-data headers.
            mimeOut.Clear();
            mimeOut.Add(new NameWithText("MIME-Version", "1.0"));
            mimeOut.Add(new NameWithText("Content-Type", "application/pkcs7-mime; smime-type=enveloped-data; name=\"smime.p7m\""));
            if (message.ApplyBase64Encoding)
            {
                mimeOut.Add(new NameWithText("Content-Transfer-Encoding", "base64"));
            }
            mimeOut.Add(new NameWithText("Content-Disposition", "attachment; filename=\"smime.p7m\""));

            // With IncludeHeaders, the outer headers are written into the stream followed by a
            // blank line, and mimeOut is emptied, so the headers end up in exactly one of the two
            // places.
            if (message.IncludeHeaders)
            {

                strmOut.WriteString(message.HeadersToString(mimeOut) + "\r\n\r\n");
                mimeOut.Clear();
            }
            if (message.ApplyBase64Encoding)
            {
                strmOut.Write(StringUtil.ToBase64(encryptedData, 0, encryptedData.Length));
            }
            else
            {
                strmOut.Write(encryptedData);
            }

        }

        public virtual void Sign(ByteStream stream, ByteStream strmOut, ObjectList mimeSrc, ObjectList mimeOut)
        {

            EnsureSigningCertificate();
            // The message's MimeMessage is reused as the output document and reset to an empty
            // boundary and two new parts: part 0 for the content and part 1 for the signature.
            MimeMessage outDoc = message.Logger;
            outDoc.RunAction(5);
            outDoc.SetBoundary("");
            outDoc.GetParts().Clear();
            outDoc.GetParts().Add(new MimePart());
            outDoc.GetParts().Add(new MimePart());
            // An empty source header list gives part 0 plain-text defaults; otherwise part 0's
            // headers come from message.GetMimeHeaders(), not from mimeSrc itself.
            if ((((ObjectList)mimeSrc.Clone())).GetCount() == 0)
            {
                outDoc.GetPart(0).SetTransferEncoding(0);
                outDoc.GetPart(0).SetContentType("text/plain");

                outDoc.GetPart(0).ParseContentType("charset=\"iso-8859-1\"");
            }
            else
            {
                outDoc.GetPart(0).SetTransferEncoding(3);
                outDoc.GetPart(0).ParseHeaders(message.GetMimeHeaders());

            }
            message.ContentHeaders = outDoc.GetPart(0).GetHeadersText();


            byte[] buffer;
            if (message.UseSigning)
            {
                outDoc.SetBoundaryValue("boundary");
                string microAlg = "";
                // The micalg parameter follows KeyEncryptionAlgorithm, whose compared strings
                // equal AlgorithmOid's Sha1Oid, Md5Oid, Sha256Oid, Sha384Oid, Sha512Oid and
                // Sha224Oid. For example, Sha256Oid gives "; micalg=sha-256". Any other value
                // leaves the parameter off.
                if (message.KeyEncryptionAlgorithm.Equals("1.3.14.3.2.26"))
                {
                    microAlg = "; micalg=sha1";
                }
                else if (message.KeyEncryptionAlgorithm.Equals("1.2.840.113549.2.5"))
                {
                    microAlg = "; micalg=md5";
                }
                else if (message.KeyEncryptionAlgorithm.Equals("2.16.840.1.101.3.4.2.1"))
                {
                    microAlg = "; micalg=sha-256";
                }
                else if (message.KeyEncryptionAlgorithm.Equals("2.16.840.1.101.3.4.2.2"))
                {
                    microAlg = "; micalg=sha-384";
                }
                else if (message.KeyEncryptionAlgorithm.Equals("2.16.840.1.101.3.4.2.3"))
                {
                    microAlg = "; micalg=sha-512";
                }
                else if (message.KeyEncryptionAlgorithm.Equals("2.16.840.1.101.3.4.2.4"))
                {
                    microAlg = "; micalg=sha-224";
                }
                outDoc.SetContentType("multipart/signed; protocol=\"application/pkcs7-signature\"" + microAlg);


                outDoc.GetPart(0).SetContent(ReadStreamBytes(stream));

                // Part 1 starts empty so the document can be laid out now, with the signature
                // appended at its end further down.
                outDoc.GetPart(1).SetContent(SecurityProviderBase.EmptyBytes);
                if (message.OpaqueEncoding)
                {
                    outDoc.GetPart(1).SetTransferEncoding(4);
                }
                else
                {
                    outDoc.GetPart(1).SetTransferEncoding(2);
                }
                outDoc.GetPart(1).SetContentType("application/pkcs7-signature");
                outDoc.GetPart(1).ParseContentType("name=\"smime.p7s\"");
                outDoc.GetPart(1).SetContentDisposition("attachment; filename=\"smime.p7s\"");
                outDoc.RunAction(4);

                // Cuts out part 0 exactly as it appears on the wire, because those bytes are what
                // gets signed. first is just past the boundary text and its CRLF, and last is
                // before the CRLF and the two dashes that open the next delimiter. With boundary B
                // and raw text --B, CRLF, xy, CRLF, --B--, the first B is at 2, so first = 2 + 1 +
                // 2 = 5. The next B is at 11, so last = 11 - 2 - 2 = 7, bracketing xy.
                ByteBuffer holder = new ByteBuffer();
                holder.Load(outDoc.GetRawBytes());
                byte[] str = StringUtil.GetBytes(outDoc.GetBoundary());
                int first = holder.IndexOf(str) + outDoc.GetBoundary().Length + 2;
                int last = holder.IndexOfFrom(str, first) - 2 - 2;
                buffer = holder.Slice(first, last);

            }
            else
            {
                // Without UseSigning, the signed bytes are part 0's header text, a CRLF and the
                // body.
                buffer = new ByteBuffer().Append(StringUtil.GetBytes(outDoc.GetPart(0).GetHeadersText())).Append(SecurityProviderBase.CrLfBytes).Append(ReadStreamBytes(stream)).ToArray();
            }

            // The digest is taken over exactly the bytes passed to SignMessageCore.
            message.ComputeDigest(buffer);
            byte[] digest = null;
            // The digest is passed only when HashAlgorithm and KeyEncryptionAlgorithm agree on one
            // of six pairings: 1 with Sha1Oid, 2 with Md5Oid, 3 with Sha224Oid, 4 with Sha256Oid,
            // 5 with Sha384Oid and 6 with Sha512Oid. Any mismatch passes null.
            if (message.HashAlgorithm == 1 && message.KeyEncryptionAlgorithm.Equals("1.3.14.3.2.26"))
            {
                digest = message.Digest;
            }
            else if (message.HashAlgorithm == 2 && message.KeyEncryptionAlgorithm.Equals("1.2.840.113549.2.5"))
            {
                digest = message.Digest;
            }
            else if (message.HashAlgorithm == 4 && message.KeyEncryptionAlgorithm.Equals("2.16.840.1.101.3.4.2.1"))
            {
                digest = message.Digest;
            }
            else if (message.HashAlgorithm == 5 && message.KeyEncryptionAlgorithm.Equals("2.16.840.1.101.3.4.2.2"))
            {
                digest = message.Digest;
            }
            else if (message.HashAlgorithm == 6 && message.KeyEncryptionAlgorithm.Equals("2.16.840.1.101.3.4.2.3"))
            {
                digest = message.Digest;
            }
            else if (message.HashAlgorithm == 3 && message.KeyEncryptionAlgorithm.Equals("2.16.840.1.101.3.4.2.4"))
            {
                digest = message.Digest;
            }
            byte[] signedData = SystemCrypto.SignMessageCore(buffer, digest, message.SigningCertificate.GetNativeHandle(), message.UseEncryption, StringUtil.GetBytes(message.KeyEncryptionAlgorithm), message.UseSigning);
            if (message.UseSigning)
            {
                ByteBuffer holder = new ByteBuffer();

                holder.Load(outDoc.GetRawBytes());
                // The truncation drops boundary length + 8 bytes, the same length as the delimiter
                // appended below (CRLF, two dashes, boundary, two dashes, CRLF). The signature
                // therefore lands where part 1's empty content was, and the delimiter is written
                // back after it.
                holder.Truncate(outDoc.GetRawBytes().Length - outDoc.GetBoundary().Length - 8);
                if (message.OpaqueEncoding)
                {
                    holder.Append((signedData));
                }
                else
                {
                    holder.Append(StringUtil.ToBase64(signedData, 0, signedData.Length));
                }
                holder.Append(StringUtil.GetBytes("\r\n--" + outDoc.GetBoundary() + "--\r\n"));
                // Header padding leaves exactly one blank line before the body: nothing is added
                // after a trailing double CRLF, one CRLF after a single one, and two otherwise.
                // Without IncludeHeaders, the header text goes to SetOutputHeaders and only the
                // body is written.
                if (message.IncludeHeaders)
                {
                    string tmp = outDoc.GetOriginalName();
                    strmOut.WriteString(tmp);
                    if (!tmp.EndsWith("\r\n\r\n", StringComparison.Ordinal))
                    {
                        if (tmp.EndsWith("\r\n", StringComparison.Ordinal))
                        {
                            strmOut.WriteString("\r\n");
                        }
                        else
                        {
                            strmOut.WriteString("\r\n\r\n");
                        }
                    }
                }
                else
                {
                    message.SetOutputHeaders(outDoc.GetOriginalName());
                }
                strmOut.Write(holder.ToArray());

                return;
            }
            else
            {

                // The opaque form mirrors Encrypt's output: signed-data headers go either into the
                // stream with a blank line or into mimeOut, followed by raw or base64 content.
                mimeOut.Clear();
                mimeOut.Add(new NameWithText("MIME-Version", "1.0"));
                mimeOut.Add(new NameWithText("Content-Type", "application/pkcs7-mime; smime-type=signed-data; name=\"smime.p7m\""));
                if (message.ApplyBase64Encoding)
                {
                    mimeOut.Add(new NameWithText("Content-Transfer-Encoding", "base64"));
                }
                mimeOut.Add(new NameWithText("Content-Disposition", "attachment; filename=\"smime.p7m\""));
                if (message.IncludeHeaders)
                {
                    strmOut.Write(StringUtil.GetBytes(message.ContentHeadersToString(mimeOut)));
                    strmOut.WriteString("\r\n\r\n");
                    mimeOut.Clear();
                }
                if (message.ApplyBase64Encoding)
                {
                    strmOut.Write(StringUtil.ToBase64(signedData, 0, signedData.Length));
                }
                else
                {
                    strmOut.Write(signedData);
                }
            }
        }


        public virtual void SignThenEncrypt(ByteStream stream, ByteStream strmOut, ObjectList mimeSrc, ObjectList mimeOut)
        {


            // Forces Sign into the non-multipart form with its headers left in signedOut. The
            // finally block restores both flags even when Sign throws.
            bool inline = message.UseSigning;
            bool streaming = message.IncludeHeaders;

            MemoryStream mem = new MemoryStream();
            ObjectList signedOut = new ObjectList();
            try {
                message.UseSigning = false;
                message.IncludeHeaders = false;

                Sign(stream, ByteStream.Wrap(mem), mimeSrc, signedOut);

            } finally {
                message.UseSigning = inline;
                message.IncludeHeaders = streaming;

            }

            message.ContentHeaders = "Content-Type: application/pkcs7-mime; smime-type=signed-data; name=\"smime.p7m\"\r\n";
            if (message.ApplyBase64Encoding)
            {
                message.ContentHeaders += "Content-Transfer-Encoding: base64\r\n";
            }
            message.ContentHeaders += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n";

            // Sign left the memory stream at its end, and ReadStreamBytes reads from the current
            // position, so it must be rewound. signedOut supplies Encrypt's inner headers, so the
            // plain-text defaults are not used.
            mem.Position = 0;
            Encrypt(ByteStream.Wrap(mem), strmOut, signedOut, mimeOut);

        }
        public virtual void Decrypt(ByteStream strmIn, ByteStream strmOut, ObjectList entityHeaders, ObjectList mimeOut)
        {

            // Decryption also needs the signing certificate, because DecryptData opens the store
            // that certificate names.
            EnsureSigningCertificate();

            byte[] buffer = ReadStreamBytes(strmIn);
            MemoryStream contentOut = new MemoryStream();
            // The input is converted by EncodeBodyForTransfer before decryption, but the digest
            // below is computed over the unconverted input.
            DecryptData(EncodeBodyForTransfer(buffer), contentOut);
            message.ComputeDigest(buffer);
            WriteDecryptedContent(contentOut.ToArray(), ByteStream.AsStream(strmOut));


        }


        public virtual void DecryptAndVerify(ByteStream strmIn, ByteStream strmOut, ObjectList mimeSrc, ObjectList mimeOut)
        {


            // Decrypt's output is gathered in memory and its headers in signedOut; both then
            // become Verify's input.
            ByteBuffer2 mem = new ByteBuffer2();
            ObjectList signedOut = new ObjectList();
            Decrypt(strmIn, mem, mimeSrc, signedOut);

            ByteArrayContent strm = new ByteArrayContent(mem.ToArray());

            Verify(strm, strmOut, signedOut, mimeOut);

        }



        private byte[] EncryptData(byte[] data)
        {
            SMIMECryptProv prov = new SMIMECryptProv(message.CspName);

            // Creates one slot per encryption certificate. A certificate with null or empty raw
            // data leaves its slot at IntPtr.Zero rather than failing.
            IntPtr[] certStore = new IntPtr[message.EncryptionCertificates.GetCount()];
            int certStores = 0;
            for (int i = 0; i < message.EncryptionCertificates.GetCount(); i++)
            {
                if ((((Certificate2)(message.EncryptionCertificates.GetItem(i))).GetRawData() != null) && (((Certificate2)(message.EncryptionCertificates.GetItem(i))).GetRawData().Length != 0))
                {
                    byte[] certData1 = ((Certificate2)(message.EncryptionCertificates.GetItem(i))).GetRawData();
                    ByteBuffer holder = new ByteBuffer().Load(certData1);
                    byte[] str = StringUtil.GetBytes("-----BEGIN CERTIFICATE-----");
                    // For PEM text, only the part between the BEGIN and END markers is kept; if
                    // either marker is missing, the data is used as found.
                    int first = holder.IndexOf(str);
                    if (first != -1)
                    {
                        byte[] str2 = StringUtil.GetBytes("-----END CERTIFICATE-----");
                        int last = holder.IndexOf(str2);
                        if (last != -1)
                        {
                            certData1 = holder.Slice(first + str.Length, last);
                        }
                    }
                    // Data with no byte above 127 goes through EncodeQuotedPrintable; data
                    // containing such a byte is passed to the certificate call as is.
                    if (!HasHighBitBytes(certData1)) {

                    certData1 = EncodeQuotedPrintable(certData1);
                    }
                    certStore[i] = WinSSL.CertCreateCertificateContext(0x00010001 /*X509_ASN_ENCODING*/, certData1, certData1.Length);
                    // A context that cannot be created throws code 10280,
                    // ErrorCodes.CertCreateFailed, with the last error value in hexadecimal.
                    if (certStore[i] == IntPtr.Zero)
                    {
                        throw new PdfException(10280, " Error " + RtlLib.GetLastError().ToString("x") + ".");
                    }
                    certStores++;
                }
                else
                {
                    certStore[i] = IntPtr.Zero;
                }

            }



            // AlgorithmName is passed as bytes, alongside the certificate handles, KeySize and the
            // provider built from CspName.
            return SystemCrypto.EncryptData(StringUtil.GetBytes(message.AlgorithmName), data, certStore, message.KeySize, prov);


        }

        // Decrypts a buffer using the stored digital ID certificate
        private void DecryptData(byte[] encryptedData, Stream sOut)
        {
            WindowsCertificate certStore = new WindowsCertificate();
            // The store is opened from the signing certificate's type, name and password. A zero
            // handle throws code 271 before any decryption.
            certStore.WriteSection(message.SigningCertificate.GetStoreType(), message.SigningCertificate.GetStoreNameBytes(), message.SigningCertificate.GetStorePassword());

            IntPtr store = certStore.GetStoreHandle();

            if (store == IntPtr.Zero)
            {
                throw new PdfException(271, "Error opening certificate store.");
            }
            try {

                byte[] decData = SystemCrypto.DecryptData(encryptedData, store);

                sOut.Write(decData, 0, decData.Length);

            } finally {
                // Compact runs whether or not decryption throws.
                certStore.Compact();
            }

        }

        private IntPtr GetSignerCertificate(IntPtr pContext, uint dwMsgAndCertEncodingType, IntPtr pCallbackData, IntPtr pSignerCert)
        {

            return pContext;

        }

        /// <summary>
        /// Returns true at the first byte above 127; an empty array gives false.
        /// </summary>
        internal static bool HasHighBitBytes(byte[] data)
        {
            for (int i = 0;i < data.Length; i++) {
                if (data[i]> 127) {
                    return true;
                }
            }
            return false;
        }

        internal static byte[] EncodeBodyIfNeeded(byte[] data)
        {
            // Only the first 5000 bytes, or fewer for a shorter input, are checked. Any byte below
            // 43 other than space, CR, LF or tab, or any byte above 122, returns the data
            // unchanged; otherwise the data goes through EncodeQuotedPrintable. Base64 characters
            // all lie between 43 ('+') and 122 ('z'), so base64 text passes the check.
            int scanlen = 5000;
            if (data.Length < 5000)
            {
                scanlen = data.Length;
            }

            for (int i = 0; i < scanlen; i++) {

                if ((data[i]<43 && data[i] != ' ' && data[i] != '\r' && data[i] != '\n' && data[i] != '\t') || data[i] > 122) {
                    return data;
                }
            }

            return EncodeQuotedPrintable(data);
        }

        internal static byte[] EncodeQuotedPrintable(byte[] data)
        {

            // A new DigestWriter is set up on each call. This helper uses format 1 and GetOutput;
            // the range variant below uses format 2 and GetOutputBytes.
            DigestWriter mySigner = new DigestWriter(null, new object());
            mySigner.SetInput(data);
            mySigner.SetDirection(1);
            mySigner.SetFormat(1);


            return mySigner.GetOutput();

        }

        internal static byte[] EncodeQuotedPrintableRange(byte[] data, int offset, int length)
        {

            DigestWriter mySigner = new DigestWriter(null, new object());
            mySigner.SetInputRange(data, offset, length);
            mySigner.SetDirection(1);
            mySigner.SetFormat(2);

            return mySigner.GetOutputBytes();


        }

        // We need to make sure we have at least 1 digital id selected for this operation...
        private void EnsureSigningCertificate()
        {
            // Code 10222 is ErrorCodes.DigitalIdNotFound. Sign and Decrypt call this before
            // reading any input.
            if (message.SigningCertificate.GetNativeHandle() == IntPtr.Zero)
            {
                throw new PdfException(10222, "The digital id could not be found.");
            }


        }



        // We need to make sure we have at least 1 encryption certificate selected for this operation...
        private void EnsureEncryptionCertificates()
        {
            // Only the first certificate is checked, and only for null raw data. An empty array
            // passes here and is then skipped in EncryptData.
            if ((((Certificate2)message.EncryptionCertificates.GetItem(0)).GetRawData() == null))
            {
                throw new PdfException((int)ErrorCodes.EncryptionCertNotFound, "The encryption certificate(s) could not be found.");

            }

        }

        private bool HasDecryptionCertificate()
        {
            if (message.DecryptionCertificate == null || message.DecryptionCertificate.GetNativeHandle() == IntPtr.Zero)
            {
                return false;
            }
            return true;
        }

        private void WriteDecryptedContent(byte[] input, Stream decContent)
        {
            ByteBuffer holder = new ByteBuffer();
            holder.Load(input);
            // The first double CRLF ends the headers: mimeHeadersEnded becomes its index + 4, the
            // start of the body, and the header text keeps the last header's CRLF. For A: b, CRLF,
            // CRLF, body, the double CRLF is at 4, so the body starts at 8 and the headers are the
            // first 6 bytes. With no double CRLF, the offset stays 0, no headers are set and the
            // whole input is the body.
            int mimeHeadersEnded = holder.IndexOf(SecurityProviderBase.DoubleCrLfBytes);
            mimeHeadersEnded = mimeHeadersEnded == -1 ? 0 : mimeHeadersEnded + 4;
            if (mimeHeadersEnded >= 2) {
                message.SetOutputHeaders(StringUtil.GetString(holder.Slice(0, mimeHeadersEnded - 2)));
            }
            byte[] buffer = holder.SliceFrom(mimeHeadersEnded);
            // An empty body after a block that IsValidHeaderBlock rejects means the text was not
            // headers, so the whole input becomes the content and the output headers are cleared.
            if (buffer.Length == 0 && !SecureMimeProcessor.IsValidHeaderBlock(holder.Slice(0, mimeHeadersEnded - 2), true))
            {
                buffer = holder.ToArray();
                message.SetOutputHeaders("");
            }

            decContent.Write(buffer, 0, buffer.Length);

        }

        internal static byte[] EncodeBodyForTransfer(byte[] data)
        {
            int scanlen = 5000;
            if (data.Length < 5000)
            {
                scanlen = data.Length;
            }

            // Uses the same 5000-byte scan as EncodeBodyIfNeeded. Input that passes is decoded
            // with FromBase64, while input with any byte outside the range, such as 0x82 anywhere
            // in the scanned span, goes to DecodeRaw.
            for (int i = 0; i < scanlen; i++) {

                if ((data[i]<43 && data[i] != ' ' && data[i] != '\r' && data[i] != '\n' && data[i] != '\t') || data[i] > 122) {

                    return StringUtil.DecodeRaw(data);
                }
            }

            return StringUtil.FromBase64(data);
        }
    }



}
