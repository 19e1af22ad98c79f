/*
 * Reads and writes a client hello body in this order: a 16-bit legacy version, 32 random bytes,
 * and a session id with a one-byte length. Next come the cipher suites, each 16 bits and preceded
 * by a 16-bit byte count, then the compression methods with a one-byte count, and finally an
 * optional extension block. Parse advances the caller's one-element offset array, and Serialize
 * writes the fields back in the same order. GetSupportedVersions prefers the supported_versions
 * extension and otherwise derives a version list from legacyVersion.
 */
using App.CertificateStorage;

namespace PdfSigning2
{
    /// <summary>
    /// Encapsulates a SSL/TLS client hello message (SSLv3,TLSv1.0,TLSv1.1,TLSv1.2,TLSv1.3)
    /// </summary>
    internal class ClientHello
    {

        public int legacyVersion;
        public byte[] random = PdfConstants.EmptyBytes;
        public byte[] sessionId = PdfConstants.EmptyBytes;
        public int[] CipherSuites = new int[0];
        public byte[] CompressionMethods = new byte[0];
        public ExtensionList Extensions = new ExtensionList();

        public byte[] extraData = PdfConstants.EmptyBytes;

        // populates properties from the provided messsage body
        public void Parse(byte[] message, int[] offset)
        {
            PacketBuffer clientHelloMessage = new PacketBuffer(message, offset[0], message.Length - offset[0]);

            legacyVersion = clientHelloMessage.ReadUInt16();
            random = clientHelloMessage.ReadBytes(32);

            sessionId = clientHelloMessage.ReadBytes(clientHelloMessage.ReadByte());
            // The prefix counts bytes, so integer division by 2 turns it into a suite count; for
            // example, 6 bytes gives 3 suites.
            CipherSuites = new int[clientHelloMessage.ReadUInt16() / 2];
            for (int i = 0; i < CipherSuites.Length; i++)
            {
                CipherSuites[i] = clientHelloMessage.ReadUInt16();
            }

            CompressionMethods = new byte[clientHelloMessage.ReadByte()];
            for (int i = 0; i < CompressionMethods.Length; i++)
            {
                CompressionMethods[i] = clientHelloMessage.ReadByte();
            }

            // read extensions if present
            if (clientHelloMessage.GetRemainingLength() >= 2)
            {
                // Extensions are read only when at least their two-byte length prefix remains, so
                // a hello that ends after the compression methods leaves Extensions empty.
                Extensions.Parse(clientHelloMessage);
            }
            // The offset is advanced by the buffer position rather than assigned to it.
            offset[0] += clientHelloMessage.GetPosition();
        }

        // populates buffer for writing
        public byte[] Serialize()
        {
            PacketBuffer clientHelloMessage = new PacketBuffer();

            clientHelloMessage.WriteUInt16(legacyVersion);
            clientHelloMessage.WriteBytes(random);

            // A null or empty sessionId is written as a single zero length byte.
            if (sessionId != null && sessionId.Length != 0)
            {
                clientHelloMessage.WriteByte(sessionId.Length);
                clientHelloMessage.WriteBytes(sessionId);
            }
            else
            {
                // empty session id
                clientHelloMessage.WriteByte(0);
            }

            // cipher suites
            clientHelloMessage.WriteUInt16(CipherSuites.Length * 2);
            for (int n = 0; n < CipherSuites.Length; n++)
            {
                clientHelloMessage.WriteUInt16(CipherSuites[n]);
            }

            // compression methods
            clientHelloMessage.WriteByte(CompressionMethods.Length);
            for (int n = 0; n < CompressionMethods.Length; n++)
            {
                clientHelloMessage.AppendByte(CompressionMethods[n]);
            }

            // extensions
            clientHelloMessage.WriteBytes(Extensions.Serialize());

            return clientHelloMessage.ToArray();
        }

        /// <summary>
        /// Gets an extension contained within a list
        /// </summary>
        /// <param name="extensions">the list of extensions</param>
        /// <param name="extensionId">the extension id to find</param>
        /// <returns>the found extension</returns>
        public static TlsExtension FindExtension(ObjectList extensions, int extensionId)
        {
            // Does a linear search and returns the first element with a matching type, or null if
            // none matches. Each element is cast to TlsExtension, so the list may hold only those.
            for (int i = 0; i < extensions.Count; i++)
            {
                TlsExtension exElement = (TlsExtension)extensions[i];
                if (exElement.extensionType == extensionId)
                {
                    return exElement;
                }
            }
            return null;
        }

        // build supported versions list.
        public int[] GetSupportedVersions()
        {
            // If the client sent supported_versions, that list replaces any version list derived
            // from legacyVersion.
            TlsExtension exElement = Extensions.Find(TlsExtension.SupportedVersions);
            if (exElement != null)
            {
                return exElement.ReadVersionList();
            }
            else if (legacyVersion >= 771) // default to declared versions
            {
                // SSL_VERSION_TLS1_2, SSL_VERSION_TLS1_1, SSL_VERSION_TLS1_0, SSL_VERSION_3_0
                return new int[] { 0x0303, 0x0302, 0x0301, 0x0300 };
            }
            else if (legacyVersion == 770) // default to declared versions
            {
                // SSL_VERSION_TLS1_1, SSL_VERSION_TLS1_0, SSL_VERSION_3_0
                return new int[] { 0x0302, 0x0301, 0x0300 };
            }
            else if (legacyVersion == 769) // default to declared versions
            {
                // SSL_VERSION_TLS1_0, SSL_VERSION_3_0
                return new int[] { 0x0301, 0x0300 };
            }
            else if (legacyVersion == 768) // default to declared versions
            {
                // SSL_VERSION_3_0
                return new int[] { 0x0300 };
            }
            // Without the extension, any legacyVersion below 768 gives an empty array. The first
            // branch tests >= 771, so 771 (0x0303) and also 772 both yield 0x0303 down to 0x0300.
            return new int[0];
        }

    }
}
