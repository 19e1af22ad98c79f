/*
 * Reads and writes a certificate message. When isTls13 is set, it starts with a request context
 * prefixed by a one-byte length. Then comes a list with a 24-bit total length, where each entry is
 * a certificate with its own 24-bit length and, under TLS 1.3, a following extension block. Parse
 * fills Certificates and CertificateExtensions and moves the caller's one-element offset array
 * past the message. Serialize writes the same fields back in the same layout.
 */
using App.CertificateStorage;

namespace PdfSigning2
{
    /// <summary>
    /// Encapsulates a SSL/TLS certificate message holding a certificate chain.
    /// </summary>
    internal class CertificateMessage
    {
        public bool isTls13 = true;
        public byte[] requestContext = PdfConstants.EmptyBytes;
        /// <summary>
        /// Holds raw certificate byte arrays in list order; entry n pairs with
        /// CertificateExtensions entry n when that entry exists.
        /// </summary>
        public ObjectList Certificates = new ObjectList();
        public ObjectList CertificateExtensions = new ObjectList();

        public CertificateMessage(bool tls13) { isTls13 = tls13; }

        public void Parse(byte[] message, int[] offset)
        {
            PacketBuffer uiBuffer = new PacketBuffer(message, offset[0], message.Length - offset[0]);

            if (isTls13)
            {
                requestContext = uiBuffer.ReadBytes(uiBuffer.ReadByte());
            }

            int certificateListSize = uiBuffer.ReadInt24();
            if (certificateListSize == 0)
            {
                offset[0] = uiBuffer.GetPosition();
                return;
            }

            byte[] contexts = uiBuffer.ReadBytes(certificateListSize);
            // The offset moves past the whole list before any entry is read, because the entries
            // are walked through a second buffer built over the copied bytes.
            offset[0] = uiBuffer.GetPosition();

            uiBuffer = new PacketBuffer(contexts);
            while (uiBuffer.GetRemainingLength() > 0)
            {
                int certTypesLen = uiBuffer.ReadInt24();
                // A zero-length entry adds nothing, and the loop moves on to the next length.
                if (certTypesLen > 0)
                {
                    Certificates.Add(uiBuffer.ReadBytes(certTypesLen));

                    // A final TLS 1.3 entry with no bytes left after it gets no extension list, so
                    // CertificateExtensions can end up shorter than Certificates.
                    if (isTls13 && uiBuffer.GetRemainingLength() > 0)
                    {
                        ExtensionList exts = new ExtensionList();
                        exts.Parse(uiBuffer);
                        CertificateExtensions.Add(exts);
                    }
                }
            }
        }
        // populates buffer for writing
        public byte[] Serialize()
        {
            PacketBuffer uiBuffer = new PacketBuffer();

            if (isTls13)
            {
                uiBuffer.WriteByte(requestContext.Length);
                if (requestContext.Length != 0)
                {
                    uiBuffer.WriteBytes(requestContext);
                }
            }

            // Entries are collected in their own buffer so the total 24-bit length can be written
            // ahead of them. For example, one 100-byte certificate gives 3 + 100 = 103, or 105
            // under TLS 1.3 once 2 bytes of empty extensions are added.
            PacketBuffer certBuf = new PacketBuffer();
            for (int n = 0; n < Certificates.Count; n++)
            {
                byte[] aids = (byte[])Certificates[n];
                certBuf.WriteInt24(aids.Length);
                certBuf.WriteBytes(aids);
                if (isTls13)
                {
                    // When a certificate has no stored extension list, an empty ExtensionList is
                    // written in its place, which serializes to two zero length bytes.
                    ExtensionList exts = n < CertificateExtensions.Count ? (ExtensionList)CertificateExtensions[n] : new ExtensionList();
                    certBuf.WriteBytes(exts.Serialize());
                }
            }

            // length of all the certificates
            uiBuffer.WriteInt24(certBuf.GetDataLength());

            // dump the certificates
            if (certBuf.GetDataLength() > 0)
            {
                uiBuffer.WriteBytes(certBuf.ToArray());
            }

            return uiBuffer.ToArray();
        }
    }
}
