/*
 * Produces a CMS SignedData envelope as a readable stream around a data source that also supplies
 * a digest. The constructor serializes the envelope once with a zero-filled digest and splits the
 * bytes into a header and a trailer at the encoder's prefix length. Reads first emit that header.
 * They then emit the source's bytes in chunks of up to 65536, each wrapped in its own OCTET STRING
 * header. Once the source returns nothing, the envelope is rebuilt with the source's real digest
 * and only its trailer is emitted. The header sent to readers is therefore the one from the
 * constructor's build.
 */
using App.CertificateStorage;
using PdfSigning2;
using System;

namespace PdfSigning2
{
    internal class CmsSigningStream : StreamAdapter
    {
        internal CmsSigningStream(DataSource source, bool attributesFlag, bool includeCertificates, bool includeChain, int hashAlgorithm, ObjectList certificates, bool signerInfoFlag1, bool signerInfoFlag2, int signerInfoOption, string contentType, IDataStream logger)
        {
            this.source = source;
            this.attributesFlag = attributesFlag;
            this.includeCertificates = includeCertificates;
            this.includeChain = includeChain;
            this.hashAlgorithm = hashAlgorithm;
            this.certificates = certificates;
            this.signerInfoFlag1 = signerInfoFlag1;
            this.signerInfoFlag2 = signerInfoFlag2;
            this.signerInfoOption = signerInfoOption;
            this.contentType = contentType;
            this.logger = logger;
            // hashAlgorithm picks the placeholder size (1→20, 2→16, 3→28, 4→32, 5→48, 6→64 bytes).
            // Any other code, including 0, passes null, so no digest bytes are reserved.
            byte[] digestPlaceholder = null;
            if (hashAlgorithm == 1)
            {
                digestPlaceholder = new byte[20];
            }
            else if (hashAlgorithm == 2)
            {
                digestPlaceholder = new byte[0x10];
            }
            else if (hashAlgorithm == 4)
            {
                digestPlaceholder = new byte[0x20];
            }
            else if (hashAlgorithm == 5)
            {
                digestPlaceholder = new byte[0x30];
            }
            else if (hashAlgorithm == 6)
            {
                digestPlaceholder = new byte[0x40];
            }
            else if (hashAlgorithm == 3)
            {
                digestPlaceholder = new byte[0x1c];
            }
            // The header produced here is what the first read emits; the final build after the
            // content only contributes its trailer.
            this.BuildEnvelope(digestPlaceholder);
        }

        /// <summary>
        /// Refills through the state machine when the window is used up, and returns -1 once a
        /// refill yields nothing; otherwise it returns the next byte as 0–255.
        /// </summary>
        public override int ReadByte()
        {
            if (this.bufferPosition >= this.bufferLength)
            {
                this.FillBuffer();
                if (this.bufferLength == 0)
                {
                    return -1;
                }
            }
            return this.buffer[this.bufferPosition++] & 0xFF;
        }

        public override int Read(byte[] a)
        {
            return this.Read(a, 0, a.Length);
        }

        /// <summary>
        /// Keeps refilling until c bytes are copied into a from offset b or the stream ends, so one
        /// call can span the header, content chunks and trailer. It returns the count copied, which
        /// is 0 at the end rather than -1.
        /// </summary>
        public override int Read(byte[] a, int b, int c)
        {
            int total = 0;
            while (total < c)
            {
                if (this.bufferPosition >= this.bufferLength)
                {
                    this.FillBuffer();
                }
                if (this.bufferLength <= 0)
                {
                    break;
                }
                int length = System.Math.Min(c - total, this.bufferLength - this.bufferPosition);
                ArrayUtil.Copy(this.buffer, this.bufferPosition, a, b + total, length);
                total += length;
                this.bufferPosition += length;
            }
            return total;
        }

        /// <summary>
        /// Counts the bytes left in the current window plus what the source reports. A header or
        /// trailer not yet moved into the window is not counted, and a negative sum is reported as
        /// 0.
        /// </summary>
        public override int Available()
        {
            int available = this.bufferLength - this.bufferPosition + this.source.Available();
            if (available > 0)
            {
                return available;
            }
            return 0;
        }

        public override void Flush()
        {
            this.source.Flush();
        }

        /// <summary>
        /// Resets the window and advances the state. State 0 emits the header and moves to 1. State
        /// 1 emits one wrapped chunk, or on an empty read moves to 3 and falls through to the
        /// finishing steps. Finishing fetches the digest, rebuilds the envelope and emits the
        /// trailer. State 4, or any other state, leaves the window empty so readers see the end.
        /// </summary>
        private void FillBuffer()
        {
            this.bufferPosition = (this.bufferLength = 0);

            switch (this.state)
            {
                default:
                    return;
                case 0:
                    this.buffer = StringHelper.CopyOf(this.header);
                    this.bufferLength = this.buffer.Length;
                    this.state = 1;
                    return;

                case 1:
                    this.buffer = new byte[65536];
                    this.bufferLength = this.source.Read(this.buffer);
                    if (this.bufferLength > 0)
                    {
                        // Six extra bytes cover the tag, the length-of-length byte and up to four
                        // length bytes. A full 65536-byte read gets a 5-byte header (04 83 01 00
                        // 00), so the window covers 65541 bytes of the chunk.
                        byte[] chunk = new byte[this.bufferLength + 6];
                        int headerLength = WriteOctetStringHeader(chunk, this.bufferLength);
                        ArrayUtil.Copy(this.buffer, 0, chunk, headerLength, this.bufferLength);
                        this.buffer = chunk;
                        this.bufferLength += headerLength;
                        return;
                    }
                    // A read returning 0 or less ends the content. State 3 is set, and control
                    // leaves the switch and finishes in this same call.
                    this.state = 3;
                    break;

                case 3:
                    break;
            }
            byte[] digest = null;
            // With hashAlgorithm 0 no digest is requested, and the signer infos are built with
            // null.
            if (this.hashAlgorithm != 0)
            {
                digest = this.source.GetDigest();
            }
            this.BuildEnvelope(digest);
            // Only the trailer of the rebuilt envelope is emitted, because its header was already
            // sent from the constructor's build.
            this.buffer = StringHelper.CopyOf(this.trailer);
            this.bufferLength = this.buffer.Length;
            this.state = 4;
            Log(this.logger, 1, "Signing complete", "INFO");
        }

        /// <summary>
        /// Serializes with no embedded content and splits the bytes at PrefixLength: everything
        /// before it is the header, the rest is the trailer. The first call, while header is still
        /// null, logs the hash algorithm; later calls log each signer certificate.
        /// </summary>
        private void BuildEnvelope(byte[] a)
        {
            bool headerBuilt = this.header != null;
            EncodeResult c = CreateSignedData(null, a, this.attributesFlag, this.includeCertificates, this.includeChain, this.hashAlgorithm, this.certificates, this.signerInfoFlag1, this.signerInfoFlag2, this.signerInfoOption, this.contentType, headerBuilt, null, null, this.logger);
            this.header = StringHelper.CopyOfRange(c.Content, 0, c.PrefixLength);
            this.trailer = StringHelper.CopyOfRange(c.Content, c.PrefixLength, c.Content.Length - c.PrefixLength);
        }

        /// <summary>
        /// Builds the SignedData with version 1, the one digest algorithm and the given content
        /// type. Its content is an empty placeholder when content is null, otherwise the content as
        /// an OCTET STRING. One signer info is added per entry of certificates, each with the same
        /// digest, and the result is wrapped in a ContentInfo typed with the signedData OID before
        /// serializing. An empty list yields no signer infos.
        /// </summary>
        private static EncodeResult CreateSignedData(byte[] content, byte[] digest, bool attributesFlag, bool includeCertificates, bool includeChain, int hashAlgorithm, ObjectList certificates, bool signerInfoFlag1, bool signerInfoFlag2, int signerInfoOption, string contentType, bool headerBuilt, ExtensionSet signedAttributes, ExtensionSet unsignedAttributes, IDataStream logger)
        {
            DigestAlgorithmIdentifier digestAlgorithm = SignedMimeStream.CreateDigestAlgorithm(hashAlgorithm);

            TbsCertificate3 signedData = new TbsCertificate3();
            signedData.version.intValue = 1;
            signedData.serialNumber.AddChild(digestAlgorithm);
            signedData.issuer.ContentTypeHeader.oidString = contentType;

            if (content == null)
                signedData.issuer.ExplicitContent.Inner = new DataContentParser();
            else
                signedData.issuer.ExplicitContent.Inner = new Asn1OctetStringElement(content);

            signedData.issuer.ExplicitContent.SetConstructed(true);
            signedData.optionalFieldZero.SetConstructed(includeCertificates);
            
            if (!headerBuilt)
                Log(logger, 1, "Using signature hash algorithm: " + digestAlgorithm.AlgorithmOid.oidString + " (" + ObjectIdentifiers.HashNameFromOid(digestAlgorithm.AlgorithmOid.oidString) + ")", "SIGN");

            ExtendedCertificatesSet sc = new ExtendedCertificatesSet();
            // Every entry is cast to Certificate2, and the cast throws otherwise. With
            // includeCertificates, the signer and, when includeChain is set, its chain go into one
            // shared set.
            for (int si = 0; si < certificates.Count; si++)
            {
                Certificate2 sv = (Certificate2)certificates[si];
                if (headerBuilt)
                    Log(logger, 1, "Signing with certificate \"" + CertificateHelper.NormalizeDn(sv.GetIssuerDn()) + "\"", "SIGN");
                X509Certificate3 @add = SignedMimeStream.LoadSignerCertificate(sv);
                if (includeCertificates)
                    SignedMimeStream.AddCertificateChain(sc, sv, @add, includeChain);
                signedData.extensionsField.AddChild(SignedMimeStream.BuildSignerInfo(digest, digestAlgorithm, attributesFlag, @add, sv, signerInfoFlag1, signerInfoFlag2, signerInfoOption, "", signedAttributes, unsignedAttributes, contentType));
            }
            if (includeCertificates)
                signedData.optionalFieldZero = sc;

            CmsSignatureVerifier.LogCertificates(logger, "SIGN", signedData);
            CmsSignatureVerifier.LogSignerInfos(logger, "SIGN", signedData);
            return new ContentInfo2(){ ContentTypeHeader = { oidString = "1.2.840.113549.1.7.2" }, ExplicitContent = { Inner = signedData } }.Serialize();
        }

        /// <summary>
        /// One-shot variant of the same build that returns the whole serialized envelope and embeds
        /// content when it is given.
        /// </summary>
        public static byte[] Sign(byte[] content, byte[] digest, bool attributesFlag, bool includeCertificates, bool includeChain, int hashAlgorithm, ObjectList certificates, bool signerInfoFlag1, bool signerInfoFlag2, int signerInfoOption, string contentType, bool headerBuilt, ExtensionSet signedAttributes, ExtensionSet unsignedAttributes, IDataStream logger)
        {
            return CreateSignedData(content, digest, attributesFlag, includeCertificates, includeChain, hashAlgorithm, certificates, signerInfoFlag1, signerInfoFlag2, signerInfoOption, contentType, headerBuilt, signedAttributes, unsignedAttributes, logger).Content;
        }

        /// <summary>
        /// Writes tag 4 and the DER length of b into a, and returns the header size. Below 128 the
        /// length is one byte (100 → 04 64). Otherwise the loop finds the highest nonzero byte of
        /// b, writes 0x80 plus that count, then writes the bytes big-endian (300 → 04 82 01 2C).
        /// </summary>
        private static int WriteOctetStringHeader(byte[] a, int b)
        {
            int position = 0;
            a[position++] = 4;
            if (b < 128)
            {
                a[position++] = (byte)b;
            }
            else
            {
                int lengthBytes = 0;
                for (int i = 0; i < 4; i++)
                {
                    if (b >> 8 * i != 0)
                    {
                        lengthBytes = i + 1;
                    }
                }
                a[position++] = (byte)(lengthBytes | 0x80);
                for (int j = lengthBytes; j > 0; j--)
                {
                    a[position++] = (byte)(b >>> 8 * (j - 1) & 0xFF);
                }
            }
            return position;
        }

        /// <summary>
        /// Writes through the logger only when it exists, its GetPosition is at least level b and
        /// IsComplete returns true; otherwise the message is dropped.
        /// </summary>
        private static void Log(IDataStream a, int b, string c, string d)
        {
            if (a != null && a.GetPosition() >= b && a.IsComplete())
            {
                a.SetBlockName(b, c, d);
            }
        }

        private const int StateHeader = 0;

        private const int StateContent = 1;

        private const int StateTrailer = 3;

        private const int StateFinished = 4;

        private const int StateClosed = 6;

        private DataSource source;

        private int hashAlgorithm;

        private int signerInfoOption;

        private bool attributesFlag;

        private bool includeCertificates;

        private bool signerInfoFlag1;

        private bool includeChain;

        private bool signerInfoFlag2;

        /// <summary>
        /// bufferLength and bufferPosition bound the unread part of buffer; every refill resets
        /// both to 0 first.
        /// </summary>
        private int bufferLength;

        private byte[] buffer;

        /// <summary>
        /// header and trailer are the two halves of the serialized envelope, split at the encoder's
        /// prefix length.
        /// </summary>
        private byte[] header;

        private byte[] trailer;

        private int bufferPosition;

        private string contentType = "1.2.840.113549.1.7.1";

        private ObjectList certificates;

        /// <summary>
        /// Starts at 0, so the first refill emits the header.
        /// </summary>
        private int state;

        private IDataStream logger;
    }
}
