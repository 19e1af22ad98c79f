using App.CertificateStorage;
using System.Security.Cryptography;

namespace PdfSigning2
{
    /// <summary>
    /// Encapsulates a SSL/TLS server hello message (SSLv3,TLSv1.0,TLSv1.1,TLSv1.2,TLSv1.3)
    /// </summary>
    internal class ServerHello
    {

        public int legacyVersion;

        /// <summary>
        /// The random bytes sent from the server
        /// </summary>
        public byte[] random = PdfConstants.EmptyBytes;

        /// <summary>
        /// The Session Id.
        /// </summary>
        public byte[] sessionId = PdfConstants.EmptyBytes;

        /// <summary>
        /// The selected cipher.
        /// </summary>
        public int cipherSuite;
        
        /// <summary>
        /// The selected compression method.
        /// </summary>
        public byte compressionMethod;

        /// <summary>
        /// The extensions for this handshake.
        /// </summary>
        public ExtensionList Extensions = new ExtensionList();
        
        /// <summary>
        /// Populates properties from application data
        /// </summary>
        /// <param name="message">the message bytes</param>
        /// <param name="offset">the index of the first byte to begin reading from; updated to point
        /// to the first byte after this message</param>
        public void Parse(byte[] message, int[] offset)
        {
            // Same layout as ClientHello up to the session id, then one suite and one compression
            // byte instead of lists.
            PacketBuffer serverHelloMessage = new PacketBuffer(message, offset[0], message.Length - offset[0]);

            this.legacyVersion = serverHelloMessage.ReadUInt16();
            random = serverHelloMessage.ReadBytes(32);
            this.sessionId = serverHelloMessage.ReadBytes(serverHelloMessage.ReadByte());
            this.cipherSuite = serverHelloMessage.ReadUInt16();
            this.compressionMethod = serverHelloMessage.ReadByte();

            // read extensions if present
            if (serverHelloMessage.GetRemainingLength() >= 2)
            {
                this.Extensions.Parse(serverHelloMessage);
            }
            // Advances offset relative to where this message began.
            offset[0] += serverHelloMessage.GetPosition();
        }

        /// <summary>
        /// Populates the application data
        /// </summary>
        public byte[] Serialize()
        {
            PacketBuffer serverHelloMessage = new PacketBuffer();

            serverHelloMessage.WriteUInt16(this.legacyVersion);
            serverHelloMessage.WriteBytes(random);
            if (this.sessionId != null && this.sessionId.Length != 0)
            {
                serverHelloMessage.WriteByte(sessionId.Length);
                serverHelloMessage.WriteBytes(sessionId);
            }
            else
            {
                // empty session id
                serverHelloMessage.WriteByte(0);
            }

            // cipher
            serverHelloMessage.WriteUInt16(this.cipherSuite);

            // compression methods
            serverHelloMessage.AppendByte(this.compressionMethod);

            // extensions
            serverHelloMessage.WriteBytes(this.Extensions.Serialize());

            return serverHelloMessage.ToArray();
        }

        public bool HasExtension(int type)
        {
            return Extensions.Contains(type);
        }

        /// <summary>
        /// Obtains the actual SSL/TLS version represented by this server
        /// hello instance.
        /// </summary>
        /// <returns>the message version</returns>
        public int GetNegotiatedVersion()
        {
            TlsExtension exElement = this.Extensions.Find(TlsExtension.SupportedVersions);
            if (exElement != null)
            {
                // With the SupportedVersions extension present, legacyVersion is ignored.
                return exElement.GetSelectedVersion();
            }
            return this.legacyVersion;
        }

        /// <summary>
        /// Gets the string representation of the SSL/TLS version represented by this
        /// server hello instance.
        /// </summary>
        /// <returns>a version string</returns>
        public string GetVersionName()
        {
            switch (GetNegotiatedVersion())
            {
                case 0x0304:
                    return "TLS1.3";
                case 0x0303:
                    return "TLS1.2";
                case 0x0302:
                    return "TLS1.1";
                case 0x0301:
                    return "TLS1.0";
                case 0x0300:
                    return "SSL3.0";
            }
            return "Unknown (" + GetNegotiatedVersion() + ")";
        }

        /// <summary>
        /// Gets the selected cipher suite name
        /// </summary>
        /// <returns>the cipher suite name</returns>
        public string GetCipherSuiteName()
        {
            // Name lookup is done by CipherSuite.GetSuiteName.
            return CipherSuite.GetSuiteName(cipherSuite);
        }

        /// <summary>
        /// Gets the selected ALPN protocol(s)
        /// </summary>
        /// <returns>the selected protocols</returns>
        public string GetAlpnProtocol()
        {
            TlsExtension exElement = Extensions.Find(TlsExtension.Alpn); //extension_alpn
            if (exElement != null)
            {
                return exElement.GetAlpnProtocols();
            }
            return "";
        }

        /// <summary>
        /// Gets the selected PSK identity if present in the extension
        /// </summary>
        /// <returns>the selected index</returns>
        public int GetSelectedPskIdentity()
        {
            TlsExtension exElement = Extensions.Find(TlsExtension.PreSharedKey);
            if (exElement != null)
            {
                // Returns -1 when no PreSharedKey extension is present; otherwise returns the
                // server's chosen index.
                return exElement.GetPskSelectedIndex();
            }
            return -1;
        }

        /// <summary>
        /// Gets the group of the selected key share
        /// </summary>
        /// <returns>the group, or -1 if absent</returns>
        public int GetSelectedKeyShareGroup()
        {
            TlsExtension exElement = Extensions.Find(TlsExtension.KeyShare); //extension_key_share
            if (exElement != null)
            {
                return exElement.GetKeyShareGroup();
            }
            return -1;
        }

        /// <summary>
        /// Gets the selected key share entry
        /// </summary>
        /// <returns>the key share entry, or null if absent</returns>
        public PskIdentity GetSelectedKeyShare()
        {
            TlsExtension exElement = Extensions.Find(TlsExtension.KeyShare); //extension_key_share
            if (exElement != null)
            {
                return exElement.GetKeyShareEntry();
            }
            return null;
        }

        // get the cookie of a hello retry request
        public byte[] GetHelloRetryCookie()
        {
            TlsExtension exElement = Extensions.Find(TlsExtension.Cookie); // cookie
            if (exElement != null)
            {
                return exElement.GetCookie();
            }
            // Returns empty bytes when there is no cookie, never null.
            return PdfConstants.EmptyBytes;
        }

    }
}
